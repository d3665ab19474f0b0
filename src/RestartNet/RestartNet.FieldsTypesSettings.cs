/*
 * Declares the static state, parallel lookup tables and flag enums shared by the partial
 * RestartNet class, plus the helpers that fill and drive its WinForms context menus and the
 * CSettings types stored as XML. Menu items carry an object[] Tag whose first element is an EMenu
 * value; oMenuItemMouseUp switches on it, reads the rest of the Tag, and combines the mouse
 * button, the Shift key and a setting to decide whether values are fetched again. The interface
 * state shown in menus comes from the CInterface entries in oStgsMain.dcInterface, and WMI
 * instances are cached on CManagementClass together with the time they were fetched.
 * CSettings.Load and Save move settings objects to and from disk with DataContractSerializer; some
 * serialized properties forward to static fields elsewhere, so loading settings changes that
 * shared state directly.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Library;

namespace RestartNet
{
    internal static partial class RestartNet
    {
        /// <summary>
        /// Sequential layout keeps the fields in declaration order, so the struct can be filled
        /// from raw header bytes field by field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct IMAGE_FILE_HEADER
        {
            internal UInt16 Machine;
            internal UInt16 NumberOfSections;
            internal UInt32 TimeDateStamp;
            internal UInt32 PointerToSymbolTable;
            internal UInt32 NumberOfSymbols;
            internal UInt16 SizeOfOptionalHeader;
            internal UInt16 Characteristics;
        }
        /// <summary>
        /// Delegate invoked on a non-right mouse-up of the tray icon; it stays null until assigned,
        /// and it is reset to null when invoking it throws.
        /// </summary>
        private static Action<NotifyIcon> NotifyIconShowContextMenu = null;
        /// <summary>
        /// Indexed in the same order as the ECommand enum (None through Source, eight entries), so
        /// an ECommand value cast to int selects its label.
        /// </summary>
        private static readonly string[] saCommand = new string[] { "", "再起動", "有効に", "無効に", "ロック", "アンロック", "復帰時に再起動", "イベントログソース作成削除" };
        /// <summary>
        /// Three labels in the same order as EResume (NoAction, Success, Fail), so an EResume value
        /// cast to int selects its label.
        /// </summary>
        private static readonly string[] saStatus = new string[] { "-", "成功", "失敗" };
        internal static readonly string sMyName = Path.GetFileNameWithoutExtension(Application.ExecutablePath);
        private static readonly string sMyPath = Application.ExecutablePath;
        private static readonly Version oOsVer = Environment.OSVersion.Version;
        /// <summary>
        /// Candidate markers for displaying a null value, including an empty string and several
        /// textual forms.
        /// </summary>
        private static readonly string[] saNullSign = new string[] { "§", "‡", "⁑", "☆", "△", "", "-", "(n)", "null", "(null)" };
        /// <summary>
        /// Connection status names; the array position is the numeric status code they describe,
        /// with 0 for the first name.
        /// </summary>
        private static readonly string[] saConnectionStatus = new string[] { "Disconnected", "Connecting", "Connected", "Disconnecting", "Hardware not present", "Hardware disabled", "Hardware malfunction", "Media disconnected", "Authenticating", "Authentication succeeded", "Authentication failed", "Invalid address", "Credentials required" };
        /// <summary>
        /// Indexed by CInterface.iMediaConnectState, so only values 0 to 2 have a label; negative
        /// values are shown without one.
        /// </summary>
        private static readonly string[] saMediaConnectState = new string[] { "不明", "接続", "切断" };
        /// <summary>
        /// Per context menu, a set of close reasons kept together with the menu itself.
        /// </summary>
        internal static readonly Dictionary<ContextMenuStrip, ToolStripDropDownCloseReason[]> dcCMenuCancel = new Dictionary<ContextMenuStrip, ToolStripDropDownCloseReason[]>();
        /// <summary>
        /// True only when a folder named after the product exists under a "VS Projects" folder in
        /// the user's documents; it gates developer-only messages.
        /// </summary>
        private static readonly bool bDevEnv = Directory.Exists(Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "VS Projects"), Application.ProductName));
        /// <summary>
        /// Evaluated once at type initialization from the current Windows token's membership in the
        /// built-in Administrators role.
        /// </summary>
        private static readonly bool bAdministrator = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        private static bool bLogSource = false;
        /// <summary>
        /// These three flags are combined into an ENetState mask by eNetState().
        /// </summary>
        private static bool bIfDisconnected = false;
        private static bool bIfUnknownDhcp = false;
        private static bool bIfNotInet = false;
        private static bool bErrorExit = false;
        private static string sDelay = null;
        private static int iDelay = 0;
        private static bool bLog = false;
        private static bool bNoMessage = false;
        private static string _sIfGuid = null;
        private static string sIfGuidBra = null;
        private static string sIfDescription = null;
        private static List<CResumeLog> loLog = new List<CResumeLog>();
        private static int iResumeRun = 0;
        private static int iResumeRestart = 0;
        private static ContextMenuStrip oMenu = null;
        private static ContextMenuStrip oDisp = null;
        private static ContextMenuStrip oEventLog = null;
        private static Mutex oMutex = null;
        private static bool bExpert = false;
        private static bool bGuidArg = false;
        private static bool bSessionEnding = false;
        private static ECommand eCommand = ECommand.None;
        private static bool bOnDemand = false;
        private static bool bNotElevate = false;
        private static int iParent = 0;
        /// <summary>
        /// Wraps one WMI class: its scope and name, the bound ManagementClass, the last fetched
        /// instance collection and the time it was fetched, plus the property names used for the
        /// GUID, the device id and write-only values.
        /// </summary>
        internal class CManagementClass
        {
            internal string sScope;
            internal string sName;
            internal ManagementClass oMc;
            internal ManagementObjectCollection oMoc;
            internal DateTime dtMoc;
            internal string sGuidProp;
            internal string sDevIdProp;
            internal string[] saWriteOnlyProp;
            /// <summary>
            /// If binding the ManagementClass throws, oMc is left null instead of failing
            /// construction, so callers must check oMc before using it.
            /// </summary>
            internal CManagementClass(string sScope, string sName, string sGuidProp, string sDevIdProp, string[] saWriteOnlyProp)
            {
                this.sScope = sScope;
                this.sName = sName;
                this.sGuidProp = sGuidProp;
                this.sDevIdProp = sDevIdProp;
                this.saWriteOnlyProp = saWriteOnlyProp;
                try
                {
                    oMc = new ManagementClass(sScope, sName, null);
                }
                catch
                {
                    oMc = null;
                }
            }
        }
        /// <summary>
        /// Fills the drop-down of oS with one interface's state as plain text items, optionally
        /// headed by an item showing when the values were fetched. Each item added to the drop-down
        /// does not close it when clicked, because Closing is cancelled for ItemClicked, and F1
        /// there opens help through DropDownMenuPreviewKeyDown.
        /// </summary>
        private static void AddMenuNetState(KeyValuePair<string, CSettings.CInterface> kvp, ToolStripMenuItem oS, bool bRef)
        {
            CSettings.CInterface oIfValue = kvp.Value;
            ToolStripDropDownMenu oD = (ToolStripDropDownMenu)oS.DropDown;
            oD.ShowImageMargin = false;
            oD.ShowCheckMargin = false;
            oD.Closing += ToolStripDropDownClosing;
            oD.PreviewKeyDown += DropDownMenuPreviewKeyDown;
            string sIdentifier = oStgsMain.sIdentifier;
            // A header item is added for reference values or whenever values are not re-read each
            // time; only the second case adds the fetch-time range to it.
            if (bRef || !oStgsMain.bUpdateEachTime)
            {
                string s0 = "参考値";
                if (!oStgsMain.bUpdateEachTime)
                {
                    DateTime dtDateMin = kvp.Value.dtDateMin;
                    DateTime dtDateMax = kvp.Value.dtDateMax;
                    // Later conditions override earlier ones, so the widest difference picks the
                    // format. Example: 10:00:05 to 10:00:07 on one day gives "… 10:00:05 - 07";
                    // 10:00:05 to 10:02:01 gives a full HH:mm:ss end; a different day adds the
                    // date; a start year other than the year one hour from now switches both ends
                    // to yyyy/MM/dd dates.
                    string sFormat = "{0}取得: {1:M/d (ddd) HH:mm:ss}";
                    if (dtDateMin.Second != dtDateMax.Second)
                        sFormat = "{0}取得: {1:M/d (ddd) HH:mm:ss} - {2:ss}";
                    if (dtDateMin.Hour != dtDateMax.Hour || dtDateMin.Minute != dtDateMax.Minute)
                        sFormat = "{0}取得: {1:M/d (ddd) HH:mm:ss} - {2:HH:mm:ss}";
                    if (dtDateMin.DayOfYear != dtDateMax.DayOfYear)
                        sFormat = "{0}取得: {1:M/d (ddd) HH:mm:ss} - {2:M/d (ddd) HH:mm:ss}";
                    if (dtDateMin.Year != DateTime.Now.AddHours(1d).Year)
                        sFormat = "{0}取得: {1:yyyy/MM/dd (ddd) HH:mm:ss} - {2:yyyy/MM/dd (ddd) HH:mm:ss}";
                    s0 = string.Format(sFormat, bRef ? "参考値" : "値", dtDateMin, dtDateMax);
                }
                ToolStripItem oTemp = oS.DropDownItems.Add(s0);
                oTemp.ForeColor = oStgsMain.oMenuTitleForeColor;
                oTemp.BackColor = oStgsMain.oMenuTitleBackColor;
            }
            oS.DropDownItems.Add("Enabled: " + oIfValue.bEnabled.ToString());
            if (oStgsMain.bExtendMenu)
                oS.DropDownItems.Add("Locked: " + oIfValue.bLocked.ToString());
            // A negative state gives no label; otherwise the value must be 0 to 2 to index the
            // three labels.
            string sMediaConnectState = oIfValue.iMediaConnectState < 0 ? "" : " (" + saMediaConnectState[oIfValue.iMediaConnectState] + ")";
            // A property that is currently the identifier (oStgsMain.sIdentifier) is left out of
            // the list.
            if (sIdentifier != "MediaConnectState")
                oS.DropDownItems.Add("MediaConnectState: " + oIfValue.iMediaConnectState.ToString() + sMediaConnectState);
            if (oIfValue.sDHCPServer != null)
                oS.DropDownItems.Add("DHCPServer: " + oIfValue.sDHCPServer);
            oS.DropDownItems.Add("IPAddress: " + oIfValue.sIPAddress);
            oS.DropDownItems.Add("IPSubnet: " + oIfValue.sIPSubnet);
            if (sIdentifier != "NetworkAddresses")
                oS.DropDownItems.Add("NetworkAddresses: " + oIfValue.sNetworkAddresses);
            // The GUID line is left out when the identifier is the GUID property of oCmcMna.
            if (sIdentifier != oCmcMna.sGuidProp)
                oS.DropDownItems.Add("GUID: " + kvp.Key);
            if (sIdentifier != "InterfaceDescription")
                oS.DropDownItems.Add("Description: " + oIfValue.sIfDescription);
        }
        /// <summary>
        /// Lists the selected interface, the sIfGuidBra key of oStgsMain.dcInterface, directly into
        /// a ToolStrip; it needs that key to exist, adds no header, and always shows the
        /// description regardless of the identifier.
        /// </summary>
        private static void AddMenuNetState(ToolStrip oC)
        {
            CSettings.CInterface oIfValue = oStgsMain.dcInterface[sIfGuidBra];
            string sIdentifier = oStgsMain.sIdentifier;
            oC.Items.Add("Enabled: " + oIfValue.bEnabled.ToString());
            if (oStgsMain.bExtendMenu)
                oC.Items.Add("Locked: " + oIfValue.bLocked.ToString());
            string sMediaConnectState = oIfValue.iMediaConnectState < 0 ? "" : " (" + saMediaConnectState[oIfValue.iMediaConnectState] + ")";
            if (sIdentifier != "MediaConnectState")
                oC.Items.Add("MediaConnectState: " + oIfValue.iMediaConnectState.ToString() + sMediaConnectState);
            if (oIfValue.sDHCPServer != null)
                oC.Items.Add("DHCPServer: " + oIfValue.sDHCPServer);
            oC.Items.Add("IPAddress: " + oIfValue.sIPAddress);
            oC.Items.Add("IPSubnet: " + oIfValue.sIPSubnet);
            if (sIdentifier != "NetworkAddresses")
                oC.Items.Add("NetworkAddresses: " + oIfValue.sNetworkAddresses);
            if (sIdentifier != oCmcMna.sGuidProp)
                oC.Items.Add("GUID: " + sIfGuidBra);
            oC.Items.Add("Description: " + oIfValue.sIfDescription);
        }
        /// <summary>
        /// Refreshes the cached instance collection of one class and stamps both the cache and the
        /// CMClass with the fetch time. The classes held in oMClassCld and oMClassCnp are fetched
        /// through a WQL "SELECT *" query on their scope; every other class uses GetInstances on
        /// the bound ManagementClass, which needs oMc to be non-null.
        /// </summary>
        private static void GetManagementObjectCollection(CSettings.CMClass oMClass)
        {
            if (oMClass == oStgsExpert.oMClassCld || oMClass == oStgsExpert.oMClassCnp)
            {
                string sSql = string.Format("SELECT * FROM " + oMClass.oCmc.sName);
                ManagementObjectSearcher oMnbjSearch = new ManagementObjectSearcher(oMClass.oCmc.sScope, sSql);
                oMClass.oCmc.oMoc = oMnbjSearch.Get();
                oMClass.oCmc.dtMoc = DateTime.Now;
                // Only the searcher is disposed; the collection it returned stays cached in oMoc.
                oMnbjSearch.Dispose();
            }
            else
            {
                oMClass.oCmc.oMoc = oMClass.oCmc.oMc.GetInstances();
                oMClass.oCmc.dtMoc = DateTime.Now;
            }
            oMClass.dtValue = oMClass.oCmc.dtMoc;
        }
        /// <summary>
        /// Cancelling closes caused by item clicks keeps a drop-down open, so several items can be
        /// clicked in a row; other close reasons proceed.
        /// </summary>
        private static void ToolStripDropDownClosing(object sender, ToolStripDropDownClosingEventArgs e)
        {
            if (e.CloseReason == ToolStripDropDownCloseReason.ItemClicked)
                e.Cancel = true;
        }
        /// <summary>
        /// Shows the menu at the stored location when that option is on and the location has been
        /// set, with int.MinValue for X meaning unset.
        /// </summary>
        private static void ShowContextMenu(ContextMenuStrip oM)
        {
            if (oStgsMain.bDesignatedLocation && oStgsMain.oLocation.X != int.MinValue)
            {
                oM.Show(oStgsMain.oLocation);
                return;
            }
            Point oP = Control.MousePosition;
            // Shifting up and left by the first item's size puts the menu above and to the left of
            // the cursor; the menu must have at least one item.
            oP.Offset(-oM.Items[0].Width, -oM.Items[0].Height);
            oM.Show(oP);
        }
        /// <summary>
        /// Right-button releases are ignored here; other buttons open the menu through
        /// NotifyIconShowContextMenu with bMenuOndemandInvert set.
        /// </summary>
        private static void oNotifyIconMouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
                return;
            bMenuOndemandInvert = true;
            try
            {
                NotifyIconShowContextMenu(oNotifyIcon);
            }
            catch (Exception oE)
            {
                bMenuOndemandInvert = false;
                oNotifyIcon.MouseUp -= oNotifyIconMouseUp;
                NotifyIconShowContextMenu = null;
                // The message goes to the log when logging is on and to a message box only in the
                // development environment with messages enabled.
                if ((!bNoMessage && bDevEnv) || bLog)
                {
                    string sMsg = "ContextMenuStrip での右クリックのみ有効です。\r\noNotifyIconMouseUp(): NotifyIconShowContextMenu() で例外検出。\r\n" + oE.Message;
                    if (bLog)
                        WriteLog(sMsg);
                    if (!bNoMessage && bDevEnv)
                        eShowMsg(sMsg);
                }
            }
        }
        /// <summary>
        /// Dispatches a clicked menu item by the EMenu value in Tag[0]; the other Tag elements
        /// differ per case as read below.
        /// </summary>
        private static void oMenuItemMouseUp(object sender, MouseEventArgs e)
        {
            bool bRightClick = e.Button == MouseButtons.Right;
            bool bLeftClick = e.Button == MouseButtons.Left;
            Keys oKeyData = Control.ModifierKeys;
            object[] oaTag = (object[])((ToolStripItem)sender).Tag;
            EMenu eTag0 = (EMenu)oaTag[0];
            switch (eTag0)
            {
                case EMenu.CommandNet:
                    {
                        oMenu.Close();
                        // Fetch fresh values when the Shift state matches the setting. Example:
                        // with bShiftClickUpdate true, a Shift+left click gives true, a plain left
                        // click false, and a right click inverts either result. Only Shift alone
                        // counts here, since the modifiers are compared for equality.
                        bool bUpdate = oStgsMain.bShiftClickUpdate == (oKeyData == Keys.Shift);
                        if (bRightClick)
                            bUpdate = !bUpdate;
                        ShowSelectNetwork(bUpdate);
                        return;
                    }
                case EMenu.ShowValue:
                    {
                        oMenu.Close();
                        CSettings.CMClass oMClass = (CSettings.CMClass)oaTag[1];
                        bool bSelect = (bool)oaTag[2];
                        // A true fourth Tag element forces fresh values, so the click and
                        // modifier rules are only applied when it is false.
                        bool bUpdate = (bool)oaTag[3];
                        if (!bUpdate)
                        {
                            bUpdate = oStgsMain.bShiftClickUpdate == (oKeyData == Keys.Shift);
                            if (bRightClick)
                                bUpdate = !bUpdate;
                        }
                        ShowPropertyValues(oMClass, bUpdate, bSelect);
                        return;
                    }
                case EMenu.ShowEventLog:
                    {
                        oMenu.Close();
                        bool bUpdate = (bool)oaTag[1];
                        if (!bUpdate)
                        {
                            // Unlike the other cases, this test masks the Shift bit, so Shift
                            // combined with Ctrl or Alt still counts as Shift.
                            bUpdate = oStgsMain.bShiftClickUpdate == ((Control.ModifierKeys & Keys.Shift) == Keys.Shift);
                            if (bRightClick)
                                bUpdate = !bUpdate;
                        }
                        ShowEventLog(bUpdate);
                        return;
                    }
                // Tag is [EMenu, CMClass, selection mode]; only clicks without modifier keys in
                // selection mode change anything.
                case EMenu.Class:
                    {
                        CSettings.CMClass oMClass = (CSettings.CMClass)oaTag[1];
                        bool bSelect = (bool)oaTag[2];
                        if (oKeyData == Keys.None)
                        {
                            if (bSelect)
                            {
                                if (bLeftClick)
                                {
                                    // XOR flips only the Selected bit, and the check mark is
                                    // flipped to match; bModified marks the expert settings as
                                    // changed.
                                    oMClass.eState ^= EState.Selected;
                                    ToolStripMenuItem oTmi = (ToolStripMenuItem)sender;
                                    oTmi.Checked = !oTmi.Checked;
                                    oStgsExpert.bModified = true;
                                    return;
                                }
                                if (bRightClick)
                                {
                                    // A right click toggles every selectable property at once: if
                                    // any property is exactly Exist (present but unselected), all
                                    // are selected, otherwise all are cleared. Example: {A:
                                    // Exist|Selected, B: Exist} finds B, so both become
                                    // Exist|Selected. Properties without Exist or with WriteOnly
                                    // set are left unchanged.
                                    Dictionary<string, EState> oDc = oMClass.dcProperty;
                                    bool bClear = true;
                                    foreach (EState eStat in oDc.Values)
                                        if (eStat == EState.Exist)
                                        {
                                            bClear = false;
                                            break;
                                        }
                                    // The first two menu items are skipped; every later item's
                                    // text must be a key of dcProperty, or the lookup throws.
                                    for (int iCnt1 = 2; iCnt1 < oMClass.oCMenu.Items.Count; iCnt1++)
                                    {
                                        ToolStripMenuItem oTmi = (ToolStripMenuItem)oMClass.oCMenu.Items[iCnt1];
                                        string sName = oTmi.Text;
                                        EState eState = oDc[sName];
                                        if ((eState & EState.Exist) != 0 && (eState & EState.WriteOnly) == 0)
                                        {
                                            oDc[sName] = bClear ? EState.Exist : EState.Exist | EState.Selected;
                                            oTmi.Checked = !bClear;
                                        }
                                    }
                                    return;
                                }
                            }
                        }
                        return;
                    }
                // Reached by EMenu values with no case here; the report is made only in the
                // development environment.
                default:
                    {
                        if (bDevEnv && bLogOrMsg)
                            LogAndShowMsg("oMenuItemMouseUp(): " + eTag0.ToString() + " 未実装。");
                        return;
                    }
            }
        }
        /// <summary>
        /// F1 in any nested drop-down closes the whole menu tree before showing help: the loop
        /// climbs through each OwnerItem.Owner until it reaches the root ContextMenuStrip.
        /// </summary>
        internal static void DropDownMenuPreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
        {
            if (e.KeyData != Keys.F1)
                return;
            ToolStripDropDownMenu oC = (ToolStripDropDownMenu)sender;
            while (!(oC is ContextMenuStrip))
                oC = (ToolStripDropDownMenu)oC.OwnerItem.Owner;
            oC.Close();
            ShowHelp();
        }
        /// <summary>
        /// Each condition and its opposite use separate bits. BitMask (1023) is the sum of all ten
        /// bits, and Never (-1024) is its bitwise complement, so it has no bit inside the mask set.
        /// </summary>
        [Flags]
        private enum ENetState : int
        {
            Any = 0,
            Connected = 1,
            Disconnected = 2,
            Enabled = 4,
            Disabled = 8,
            Locked = 16,
            Unlocked = 32,
            DhcpKnown = 64,
            DhcpUnknown = 128,
            InetConnected = 256,
            InetDisconn = 512,
            BitMask = 1023,
            Never = -1024
        }
        /// <summary>
        /// Builds the condition mask from the three command-line style flags; with none set the
        /// result is Any (0). Example: bIfDisconnected and bIfNotInet give 2 | 512 = 514.
        /// </summary>
        private static ENetState eNetState()
        {
            ENetState eReturn = ENetState.Any;
            if (bIfDisconnected)
                eReturn |= ENetState.Disconnected;
            if (bIfUnknownDhcp)
                eReturn |= ENetState.DhcpUnknown;
            if (bIfNotInet)
                eReturn |= ENetState.InetDisconn;
            return eReturn;
        }
        /// <summary>
        /// One logged resume event: when it happened, the network state flags found, and whether a
        /// restart was done, succeeded or failed.
        /// </summary>
        private class CResumeLog
        {
            internal DateTime dtDate;
            internal ENetState eNetResult;
            internal EResume eResume;
        }
        private enum ECommand
        {
            None,
            Restart,
            Enable,
            Disable,
            Lock,
            Unlock,
            Resume,
            Source
        }
        /// <summary>
        /// Parallel to saNetState: entry i of each array describes the same flag, ten entries in
        /// both.
        /// </summary>
        private static readonly ENetState[] eaNetState = new ENetState[] { ENetState.Enabled, ENetState.Disabled, ENetState.Connected, ENetState.Disconnected, ENetState.Locked, ENetState.Unlocked, ENetState.DhcpKnown, ENetState.DhcpUnknown, ENetState.InetConnected, ENetState.InetDisconn };
        private static readonly string[] saNetState = new string[] { "有効", "無効", "接続", "切断", "ロック", "アンロック", "DHCP", "DHCP不明", "InetC", "InetD" };
        private enum EResume
        {
            NoAction,
            Success,
            Fail
        }
        private static ContextMenuStrip oMenuIf = null;
        private static bool bAcknowledge = false;
        internal static string sStgsNum = "";
        /// <summary>
        /// Computed once at type initialization from the values bLog and bNoMessage have then
        /// (false and false, giving true); later changes to either flag are reflected only if this
        /// field is assigned again.
        /// </summary>
        private static bool bLogOrMsg = bLog || !bNoMessage;
        /// <summary>
        /// 36 characters, the digits then the letters A to Z, picked by position.
        /// </summary>
        private static readonly string sShortcutText = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        /// <summary>
        /// Stored as Tag[0] of menu items and switched on in oMenuItemMouseUp; values without a
        /// case there fall to its default branch.
        /// </summary>
        private enum EMenu
        {
            Restart,
            Enable,
            Disable,
            Lock,
            Unlock,
            Interface,
            NetId,
            Property,
            NullSign,
            ShowValue,
            Class,
            SelectProperty,
            SelectId,
            CopyCheck,
            CopyDisable,
            CopySeparator,
            CopyTooltip,
            CopyDepthLevel,
            SamplesMax,
            WaitInterval,
            ScrollWheelFactor,
            ShowEventLog,
            ShowSelectNetwork,
            CommandNet
        }
        private static string sTitleTail = null;
        private static DateTime dtCMenuCancel = DateTime.MinValue;
        private static bool bMenuSetting = false;
        private static ToolStripItem[] oaMenuSetting = null;
        private static ToolStripItem[] oaMenuNormal = null;
        private static readonly List<ToolStripItem> loMenuExtend = new List<ToolStripItem>();
        private static bool bUpdateIfReq = false;
        private enum EMenuUpdate
        {
            None,
            Samples,
            SampleExpertId
        }
        private static EMenuUpdate eMenuUpdate = EMenuUpdate.None;
        private static BackgroundWorker oBkWorker = null;
        private static BackgroundWorker oBkStatus = null;
        private static List<CEventItem> loEvent = new List<CEventItem>();
        private class CEventItem
        {
            internal string Text;
            internal CheckState CheckState;
            internal string TooltipText;
        }
        private static bool bMenuOndemandInvert = false;
    }
    /// <summary>
    /// Holds the settings types and the XML load and save routines for them.
    /// </summary>
    internal class CSettings
    {
        /// <summary>
        /// Returns null when the file is missing, when the reader cannot be opened, or when
        /// deserialization fails, so callers cannot tell these cases apart. A missing file also
        /// triggers an attempt to create its folder, ignoring any error, so a later Save can write
        /// there.
        /// </summary>
        internal static object Load(string sPath, Type oType)
        {
            if (!File.Exists(sPath))
            {
                string sPathFolder = Path.GetDirectoryName(sPath);
                if (!Directory.Exists(sPathFolder))
                {
                    try
                    {
                        Directory.CreateDirectory(sPathFolder);
                    }
                    catch
                    {
                    }
                }
                return null;
            }
            DataContractSerializer oSerializer = new DataContractSerializer(oType);
            object oLoaded;
            XmlReader oXmlR;
            try
            {
                oXmlR = XmlReader.Create(sPath);
            }
            catch
            {
                return null;
            }
            try
            {
                oLoaded = oSerializer.ReadObject(oXmlR);
            }
            catch
            {
                return null;
            }
            finally
            {
                // The reader is closed in every case once it has been opened, including after a
                // failed ReadObject.
                oXmlR.Close();
            }
            return oLoaded;
        }
        /// <summary>
        /// The true argument makes the writer emit a UTF-8 byte order mark at the start of saved
        /// files.
        /// </summary>
        private static readonly Encoding oEncoding = new UTF8Encoding(true);
        /// <summary>
        /// Reports the outcome through sError: null on success, otherwise a message with the path
        /// and the failing step. The folder is created only when the file itself does not exist
        /// yet.
        /// </summary>
        internal static void Save(string sPath, object oSettings, out string sError)
        {
            if (!File.Exists(sPath))
            {
                string sPathFolder = Path.GetDirectoryName(sPath);
                if (!Directory.Exists(sPathFolder))
                {
                    try
                    {
                        Directory.CreateDirectory(sPathFolder);
                    }
                    catch (Exception oE)
                    {
                        sError = "設定保存用フォルダを作成できません。\r\n" + sPathFolder + "\r\n" + oE.Message;
                        return;
                    }
                }
            }
            DataContractSerializer oSerializer = new DataContractSerializer(oSettings.GetType());
            XmlWriterSettings oXmlSettings = new XmlWriterSettings();
            oXmlSettings.Encoding = oEncoding;
            XmlWriter oXmlW;
            try
            {
                oXmlW = XmlWriter.Create(sPath, oXmlSettings);
            }
            catch (Exception oE)
            {
                sError = "設定を保存できません。\r\n" + sPath + "\r\nXmlWriter.Create(): " + oE.Message;
                return;
            }
            try
            {
                oSerializer.WriteObject(oXmlW, oSettings);
            }
            catch (Exception oE)
            {
                sError = "設定を保存できません。\r\n" + sPath + "\r\nWriteObject(): " + oE.Message;
                return;
            }
            finally
            {
                // The writer is closed even when WriteObject throws; the error message is set
                // before the method returns.
                oXmlW.Close();
            }
            sError = null;
        }
        /// <summary>
        /// Only State, Property and Identifier are serialized; the WMI wrapper, both menus, the
        /// fetch time and the update flag exist only at run time and are reset after a load.
        /// </summary>
        [DataContract]
        internal class CMClass
        {
            [DataMember(Name = "State")]
            internal EState eState;
            internal RestartNet.CManagementClass oCmc;
            [DataMember(Name = "Property")]
            internal Dictionary<string, EState> dcProperty;
            [DataMember(Name = "Identifier")]
            internal string sIdentifier;
            internal ContextMenuStrip oCMenu;
            internal ContextMenuStrip oCMenuEachNet;
            internal DateTime dtValue;
            internal bool bUpdate;
        }
        /// <summary>
        /// Main settings. Fields without DataMember, such as bModified, sIfDevIdProp and the static
        /// sPath, are never written to the XML file.
        /// </summary>
        [DataContract]
        internal class CMain
        {
            internal bool bModified = false;
            internal static string sPath;
            [DataMember(Name = "OriginalVersion")]
            internal string sOriginalVersion = null;
            [DataMember(Name = "Version")]
            internal string sMyVersion = null;
            [DataMember(Name = "Date")]
            internal DateTime dtDate = DateTime.MinValue;
            [DataMember(Name = "Interface")]
            internal Dictionary<string, CInterface> dcInterface = null;
            internal string sIfDevIdProp = null;
            [DataMember(Name = "Identifier")]
            internal string sIdentifier;
            [DataMember(Name = "ShiftClickNormal")]
            internal bool bShiftClickNormal;
            [DataMember(Name = "ShiftClickUpdate")]
            internal bool bShiftClickUpdate;
            [DataMember(Name = "ExecuteForce")]
            internal bool bExecuteForce = false;
            [DataMember(Name = "GuidSelectSingle")]
            internal bool bGuidSelectSingle = false;
            [DataMember(Name = "UpdateEachTime")]
            internal bool bUpdateEachTime = false;
            [DataMember(Name = "ExtendMenu")]
            internal bool bExtendMenu = false;
            [DataMember(Name = "MakeMenuAtTime")]
            internal bool bMakeMenuAtTime = false;
            [DataMember(Name = "MenuTitleTooltip")]
            internal bool bMenuTitleTooltip;
            [DataMember(Name = "MenuTitleForeColor")]
            internal Color oMenuTitleForeColor;
            [DataMember(Name = "MenuTitleBackColor")]
            internal Color oMenuTitleBackColor;
            [DataMember(Name = "WaitForeColor")]
            internal Color oWaitForeColor;
            [DataMember(Name = "WaitBackColor")]
            internal Color oWaitBackColor;
            [DataMember(Name = "WaitHideProgress")]
            internal bool bWaitHideProgress = false;
            [DataMember(Name = "WaitUpdateInterval")]
            internal int iWaitUpdateInterval;
            [DataMember(Name = "SysResumeLog")]
            internal bool bSysResumeLog = false;
            [DataMember(Name = "LogItemsMax")]
            internal int iLogItemsMax;
            [DataMember(Name = "MenuCopy")]
            internal CMenuCopy oMenuCopy;
            [DataMember(Name = "Administrator")]
            internal string sAdministrator;
            [DataMember(Name = "IdSamplesMax")]
            internal int iIdSamplesMax;
            [DataMember(Name = "MenuItemDispose")]
            internal bool bMenuItemDispose = false;
            [DataMember(Name = "DesignatedLocation")]
            internal bool bDesignatedLocation = false;
            [DataMember(Name = "Location")]
            internal Point oLocation;
            [DataMember(Name = "ElevateEachTime")]
            internal bool bElevateEachTime;
            [DataMember(Name = "ScrollWheelFactor")]
            internal double dScrollWheelFactor
            {
                get { return DDMSWheelHandler.dPolarityAndSensitivity; }
                set { DDMSWheelHandler.dPolarityAndSensitivity = value; }
            }
        }
        /// <summary>
        /// Expert settings: per WMI class selections for six classes plus display options for null
        /// values. The classes held in oMClassCnp and oMClassCld are the ones fetched through a WQL
        /// query.
        /// </summary>
        [DataContract]
        internal class CExpert
        {
            internal bool bModified = false;
            internal static string sPath;
            [DataMember(Name = "OriginalVersion")]
            internal string sOriginalVersion = null;
            [DataMember(Name = "Version")]
            internal string sMyVersion = null;
            [DataMember(Name = "Date")]
            internal DateTime dtDate = DateTime.MinValue;
            [DataMember(Name = "ManagementClassWna")]
            internal CMClass oMClassWna;
            [DataMember(Name = "ManagementClassWnac")]
            internal CMClass oMClassWnac;
            [DataMember(Name = "ManagementClassMna")]
            internal CMClass oMClassMna;
            [DataMember(Name = "ManagementClassCnp")]
            internal CMClass oMClassCnp;
            [DataMember(Name = "ManagementClassCld")]
            internal CMClass oMClassCld;
            [DataMember(Name = "ManagementClassWnc")]
            internal CMClass oMClassWnc;
            [DataMember(Name = "EachNetwork")]
            internal bool bEachNet = false;
            [DataMember(Name = "CommandNetworkOnly")]
            internal bool bCmdNetOnly = false;
            [DataMember(Name = "NullSign")]
            internal string sNullSign;
            [DataMember(Name = "HideNullValue")]
            internal bool bHideNullValue = false;
            [DataMember(Name = "HideNullId")]
            internal bool bHideNullId = false;
            [DataMember(Name = "ShowSampleIdSetting")]
            internal bool bShowSampleIdSetting = false;
        }
        /// <summary>
        /// Contains no data of its own: every member forwards to a static field of CCopyMenu, so
        /// serializing it saves that shared state and deserializing it overwrites it.
        /// </summary>
        [DataContract]
        internal class CMenuCopy
        {
            [DataMember(Name = "DepthLevel")]
            internal string sDepthLevel
            {
                get { return CCopyMenu.sDepth; }
                set { CCopyMenu.sDepth = value; }
            }
            [DataMember(Name = "DepthDelimiter")]
            internal char cDepthDelimiter
            {
                get { return CCopyMenu.cDepthDelimiter; }
                set { CCopyMenu.cDepthDelimiter = value; }
            }
            [DataMember(Name = "CheckState")]
            internal string[] saCheckState
            {
                get { return CCopyMenu.saCheckState; }
                set { CCopyMenu.saCheckState = value; }
            }
            [DataMember(Name = "Separator")]
            internal string sSeparator
            {
                get { return CCopyMenu.sSeparator; }
                set { CCopyMenu.sSeparator = value; }
            }
            [DataMember(Name = "Tooltip")]
            internal string sTooltip
            {
                get { return CCopyMenu.sTooltip; }
                set { CCopyMenu.sTooltip = value; }
            }
            [DataMember(Name = "Disabled")]
            internal string sDisabled
            {
                get { return CCopyMenu.sDisabled; }
                set { CCopyMenu.sDisabled = value; }
            }
        }
        /// <summary>
        /// Only State and IdText are persisted per interface; the other fields hold values read at
        /// run time. dtDateMin and dtDateMax bound the time span over which they were read and feed
        /// the fetch-time header in AddMenuNetState.
        /// </summary>
        [DataContract(Name = "Interface")]
        internal class CInterface
        {
            [DataMember(Name = "State")]
            internal EState eState;
            [DataMember(Name = "IdText")]
            internal string sId;
            internal string sPNPDevID;
            internal bool bEnabled;
            internal bool bLocked;
            internal int iMediaConnectState;
            internal string sDHCPServer;
            internal string sIPAddress;
            internal string sIPSubnet;
            internal string sNetworkAddresses;
            internal string sIfDescription;
            internal DateTime dtDateMin;
            internal DateTime dtDateMax;
        }
    }
}
