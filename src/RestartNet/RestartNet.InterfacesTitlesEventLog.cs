/*
 * Builds and shows the program's popup menus for class property values, interface selection and
 * the event log, refreshes interface state from WMI, and restarts the application with its current
 * switches. Each menu here is created on first use and registered in dcCMenuCancel with the
 * ItemClicked close reason; the network, display and event log menus are later reused by disposing
 * every row after their title item. UpdateInterface runs three WMI queries (adapters, adapter
 * configurations, logical devices), merges their data per adapter GUID into oStgsMain.dcInterface
 * and stamps each entry with query times that ShowPropertyValues later compares against. The event
 * log is read on a BackgroundWorker into loEvent while a second worker feeds CWait progress, and
 * the completion handler turns loEvent into the menu on the form thread. Title items wired by
 * SetMenuTitle let the user drag a menu, refresh it with a right click, copy it with a middle
 * click or close it with Shift.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Windows.Forms;

namespace RestartNet
{
    static partial class RestartNet
    {
        /// <summary>
        /// Shows the value menu for one class, either the per-network variant or the normal one.
        /// Values are fetched again when bUpdate is set, when the menu does not exist yet, when
        /// oMClass.bUpdate is set, or, with bCmdNetOnly, when the class snapshot is older than the
        /// dtDateMin of an interface whose state equals EState.Show; otherwise the existing rows
        /// are reshown. The title and class rows are made only on creation, and their Tag slot 2 is
        /// rewritten on every call because one menu serves both the selecting and the plain mode.
        /// </summary>
        private static void ShowPropertyValues(CSettings.CMClass oMClass, bool bUpdate, bool bSelect)
        {
            // Selection mode always uses the normal menu, even when the per-network option is on.
            bool             bEach    = oStgsExpert.bEachNet && !bSelect;
            ContextMenuStrip oMenu    = bEach ? oMClass.oCMenuEachNet : oMClass.oCMenu;
            // A missing menu forces bNew, so the code after the if-block never sees a null oMenu.
            bool             bNotYet  = oMenu == null;
            bool             bNew     = bUpdate  ||  bNotYet || oMClass.bUpdate;
            ToolStripItem    oItem;

            // Example: dtValue 10:00:00 and a shown interface with dtDateMin 10:00:05 means the
            // values predate the last interface query, so they are fetched again; one such
            // interface is enough.
            if (!bNew  &&  oStgsExpert.bCmdNetOnly)
            {
                foreach (CSettings.CInterface oInterface in oStgsMain.dcInterface.Values)
                {
                    if (oInterface.eState == EState.Show  &&  oMClass.dtValue < oInterface.dtDateMin)
                    {
                        bNew = true;
                        break;
                    }
                }
            }

            if (bNew)
            {   // 現在値を要求
                // The wait window is shown only on this branch, while CWait.Close below runs on
                // every call.
                CWait.Show("値の取得と表示作成中です。\r\nお待ちください。");

                // Creation happens only once; when bNew is set for an existing menu, the fill call
                // further down refreshes its rows instead.
                if (bNotYet)
                {   // 作成
                    oMenu = new ContextMenuStrip();

                    dcCMenuCancel.Add(oMenu, new[] { ToolStripDropDownCloseReason.ItemClicked });

                    oMenu.ShowImageMargin = false;
                    oMenu.ItemClicked += oMenuOndemandClicked;
                    oMenu.Closing += ContextMenuClosing;
                    oMenu.PreviewKeyDown += DropDownMenuPreviewKeyDown;

                    if (bEach)
                    {
                        oMClass.oCMenuEachNet = oMenu;
                    }
                    else
                    {
                        oMClass.oCMenu = oMenu;
                    }

                    // Row 0 is the title; its Tag {EMenu.ShowValue, class, bSelect} is read by
                    // TitleMouseUp on a right click to call this method again with bUpdate true.
                    oItem = oMenu.Items.Add("");
                    oItem.Tag = new object[]{ EMenu.ShowValue, oMClass, bSelect };
                    SetMenuTitle(oItem, true);

                    // Row 1 names the class and is handled by oMenuItemMouseUp; its Tag has the
                    // same three-slot layout.
                    oItem = oMenu.Items.Add("Class: " + oMClass.oCmc.sName);
                    oItem.Tag       = new object[] {EMenu.Class, oMClass, bSelect};
                    oItem.MouseUp  += oMenuItemMouseUp;
                    oItem.ForeColor = oStgsMain.oMenuTitleForeColor;
                    oItem.BackColor = oStgsMain.oMenuTitleBackColor;

                    // The cast holds because ContextMenuStrip.Items.Add(string) creates a
                    // ToolStripMenuItem; the check mark mirrors whether the class state is Show.
                    if (oMClass.eState == EState.Show)
                    {
                        ((ToolStripMenuItem)oItem).Checked = true;
                    }
                }
            }

            // Runs for new and reused menus alike; the check margin is visible only in selection
            // mode.
            oMenu.ShowCheckMargin = bSelect;
            oItem              = oMenu.Items[0];
            ((object[])oItem.Tag)[2] = bSelect;
            oItem.ToolTipText  = oStgsMain.bMenuTitleTooltip ? csTitleTooltipUpdate : null;

            oItem = oMenu.Items[1];
            ((object[])oItem.Tag)[2] = bSelect;
            // This row's tooltip is set only in selection mode and only when title tooltips are
            // enabled.
            oItem.ToolTipText  = oStgsMain.bMenuTitleTooltip  &&  bSelect ? "左クリック: Class 切替\r\n右クリック: 全項目切替" : null;

            // bNew tells the fill method whether to fetch fresh values or rebuild from what is
            // stored.
            if (bEach)
            {
                MenuClassValueEachNet(oMClass, bNew);
            }
            else
            {
                MenuClassValue(oMClass, bNew, bSelect);
            }

            // 生成日時更新
            oItem           = oMenu.Items[0];
            // Written after the fill so it shows oMClass.dtValue as it stands then, as month/day
            // without leading zeros, weekday and 24-hour time, followed by a word that marks fresh
            // or earlier values; selection mode adds a selection caption in front.
            oItem.Text      = string.Format((bSelect ? "表示対象選択 ({0:M/d (ddd) HH:mm:ss} {1})" : "{0:M/d (ddd) HH:mm:ss} {1}"), oMClass.dtValue, (bNew ? "現在値" : "の値"));

            CWait.Close();
            ShowContextMenu(oMenu);
        }


        /// <summary>
        /// Builds a mnemonic suffix "(&amp;c)" where c is sShortcutText at the index modulo its
        /// length, so numbering wraps; with a 36-character table, index 37 uses character 1 again.
        /// </summary>
        private static string sSc(int iSc)
        {
            return "(&" + sShortcutText[iSc % sShortcutText.Length] + ")";
        }


        /// <summary>
        /// Same suffix, but it wraps after ten items and so uses only the first ten characters;
        /// sShortcutText needs at least ten.
        /// </summary>
        private static string sScN(int iSc)
        {
            return "(&" + sShortcutText[iSc % 10] + ")";
        }


        /// <summary>
        /// The bare character that sSc wraps in parentheses.
        /// </summary>
        private static char cSc(int iSc)
        {
            return sShortcutText[iSc % sShortcutText.Length];
        }


        /// <summary>
        /// The bare character that sScN wraps in parentheses.
        /// </summary>
        private static char cScN(int iSc)
        {
            return sShortcutText[iSc % 10];
        }


        /// <summary>
        /// Optionally deletes the main and Expert settings files, then starts a new instance of
        /// this executable with the current switches, returning false at the first failure.
        /// Deletions are not undone when a later step fails, which is why the messages report what
        /// was already removed. On success the modified flags of the reset settings are cleared.
        /// </summary>
        private static bool bRestartApplicatin(bool bMain, bool bExp)
        {
            bool                 bMainExist   = false;
            bool                 bExpExist    = false;
            ProcessStartInfo     oPsInfo;
            List<string>         oArg;
            Process              oOnDemand;

            if (bMain)
            {
                // A missing file is not an error; bMainExist only records whether something gets
                // deleted.
                bMainExist = File.Exists(CSettings.CMain.sPath);
                if (bMainExist)
                {
                    try
                    {
                        File.Delete(CSettings.CMain.sPath);
                    }
                    catch (Exception ex)
                    {
                        // Nothing has been deleted yet at this point.
                        if (bLogOrMsg) LogAndShowMsg("主設定を初期化（削除）できません。\r\n" + ex.Message);

                        return false;
                    }
                }
            }

            if (bExp)
            {
                bExpExist = File.Exists(CSettings.CExpert.sPath);
                if (bExpExist)
                {
                    try
                    {
                        File.Delete(CSettings.CExpert.sPath);
                    }
                    catch (Exception ex)
                    {
                        // The main file, if it existed, is already gone and stays gone.
                        if (bLogOrMsg) LogAndShowMsg((bMainExist ? "主設定は削除しましたが、" : "") + "Expert用設定を削除できません。\r\n" + ex.Message);

                        return false;
                    }
                }
            }

            // プロセスの開始
            oPsInfo          = new ProcessStartInfo();
            oPsInfo.FileName = sMyPath;
            oArg             = new List<string>();
            if (bOnDemand ) oArg.Add("-on");
            if (bErrorExit) oArg.Add("-er");
            if (bNoMessage) oArg.Add("-nm");
            if (bAcknowledge) oArg.Add("-ac");
            if (bExpert   ) oArg.Add("-ex");
            if (bNotElevate) oArg.Add("-ne");
            // The settings number becomes its own switch, "-" followed by sStgsNum, only when it
            // is nonempty.
            if (sStgsNum.Length > 0) oArg.Add("-" + sStgsNum);
            if (bLog      ) oArg.Add("-lo");
            // Always added last; with bOnDemand and bLog set and pid 1234 the arguments become
            // "-on -lo -wait 1234".
            oArg.Add("-wait " + iMyPid);
            oPsInfo.Arguments = string.Join(" ", oArg.ToArray());

            try
            {
                oOnDemand = Process.Start(oPsInfo);
            }
            catch (Exception ex)
            {
                if (bLogOrMsg)
                {
                    List<string> loMsg = new List<string>();
                    loMsg.Add(sMyName + " を再起動できません。");
                    loMsg.Add(ex.Message);
                    if (bMainExist) loMsg.Add("主設定は削除済みです。");
                    if (bExpExist ) loMsg.Add("Expert用設定は削除済みです。");
                    LogAndShowMsg(string.Join("\r\n", loMsg.ToArray()));
                }

                return false;
            }
            // Disposing the Process object only releases its handle; the new instance keeps
            // running.
            oOnDemand.Dispose();

            if (bMain) oStgsMain.bModified = false;
            // The Expert flag is cleared only when Expert mode is on.
            if (bExp && bExpert) oStgsExpert.bModified = false;

            return true;
        }


        /// <summary>
        /// Fully refreshes oStgsMain.dcInterface: disposes the previous adapter, configuration and
        /// device collections, queries all three again with a timestamp each, merges every adapter
        /// that has a GUID, then clears the Exist flag of entries whose adapter is gone. Entries
        /// are never removed here, so their other flags such as Selected survive. bUpdateIfReq is
        /// cleared at the end, so ShowSelectNetwork no longer requeries on its account.
        /// </summary>
        private static void UpdateInterface()
        {
            // Progress is counted only when no other progress is running in CWait.
            bool                   bWait  = CWait.iCurrent == 0;
            List<string>           oNow   = new List<string>();
            Dictionary<string, CSettings.CInterface> oIFs = oStgsMain.dcInterface;
            List<string>           oDel;

            // 更新
            if (oCmcMna.oMoc != null ) oCmcMna.oMoc.Dispose();
            if (oCmcWnac.oMoc != null) oCmcWnac.oMoc.Dispose();
            if (oCmcCld.oMoc != null ) oCmcCld.oMoc.Dispose();

            oCmcMna.oMoc  = oCmcMna.oMc.GetInstances();
            oCmcMna.dtMoc = DateTime.Now;
            // The total is the adapter count, matching the one increment per adapter below,
            // including adapters skipped for lacking a GUID.
            if (bWait)    CWait.iTotal = oCmcMna.oMoc.Count;

            oCmcWnac.oMoc  = oCmcWnac.oMc.GetInstances();
            oCmcWnac.dtMoc = DateTime.Now;

            GetManagementObjectCollectionCldForIf();

            // 更新対象と要削除の差分
            foreach (ManagementObject oMoMna in oCmcMna.oMoc)
            {
                if (bWait) CWait.iCurrent++;

                // Adapters with a null or empty GUID are neither merged nor listed in oNow.
                string sGuid = (string)oMoMna[oCmcMna.sGuidProp];
                if (sGuid != null  &&  sGuid.Length != 0)
                {
                    oNow.Add(sGuid);
                    UpdateInterface(sGuid, oMoMna, oCmcWnac.oMoc, oCmcCld.oMoc);
                }
            }

            // Only the device collection is released here; the adapter and configuration
            // collections stay in their holders until the next refresh disposes them.
            oCmcCld.oMoc.Dispose();
            oCmcCld.oMoc = null;
            oDel = new List<string>();
            foreach (var oIF in oIFs)
            {
                // Example: entries A and B both carry Exist and the query returns only A, so B
                // loses Exist but stays in the dictionary, and ShowSelectNetwork shows it
                // disabled.
                if ((oIF.Value.eState & EState.Exist) != 0  &&  !oNow.Contains(oIF.Key))
                {
                    oDel.Add(oIF.Key);
                }
            }

            foreach (string sDel in oDel)
            {   // 削除
                oIFs[sDel].eState = oIFs[sDel].eState & ~EState.Exist;
            }

            bUpdateIfReq = false;
        }


        /// <summary>
        /// Refreshes one adapter whose WMI object the caller already holds: configurations and
        /// devices are queried again, but oCmcMna.dtMoc is left as is, so dtDateMin stays at the
        /// last full adapter query. Example: a full query at 10:00 and this call at 10:05 give
        /// dtDateMin 10:00 and dtDateMax about 10:05.
        /// </summary>
        private static void UpdateInterface(string sGuid, ManagementObject oMoMna)
        {
            if (oCmcWnac.oMoc != null ) oCmcWnac.oMoc.Dispose();
            if (oCmcCld.oMoc != null  ) oCmcCld.oMoc.Dispose();

            oCmcWnac.oMoc  = oCmcWnac.oMc.GetInstances();
            oCmcWnac.dtMoc = DateTime.Now;

            GetManagementObjectCollectionCldForIf();

            UpdateInterface(sGuid, oMoMna, oCmcWnac.oMoc, oCmcCld.oMoc);

            oCmcCld.oMoc.Dispose();
            oCmcCld.oMoc = null;
        }


        /// <summary>
        /// Copies one adapter's state into its dcInterface entry, keyed by GUID, creating the entry
        /// when absent. Identifier, description, connect state, admin lock and addresses come from
        /// the adapter object; IP address, subnet and DHCP server from the configuration with the
        /// same GUID; bEnabled is true only when the logical device with the same device id reports
        /// Status "OK". A missing configuration or device leaves those fields null or false and, in
        /// the development environment, shows a message.
        /// </summary>
        private static void UpdateInterface(string sGuid, ManagementObject oMoMna, ManagementObjectCollection oMocWnac, ManagementObjectCollection oMocCld)
        {
            string                 sIfDescr    = (string)oMoMna["InterfaceDescription"];
            string                 sId         = sPropertyValue(oMoMna, oStgsMain.sIdentifier);
            int                    iState      = -1;
            bool                   bLocked     = false;
            object                 oValue      = oMoMna["MediaConnectState"];
            // WMI delivers this uint32 boxed as uint, so it must be unboxed as uint before the int
            // conversion; a missing value leaves -1.
            if (oValue != null) iState  = (int)(uint)oValue;
            oValue = oMoMna["AdminLocked"];
            // A missing AdminLocked counts as not locked.
            if (oValue != null) bLocked = (bool)oValue;
            string                 sNAddress   = sPropertyValue(oMoMna, "NetworkAddresses");
            string                 sPNPDevID   = (string)oMoMna[oStgsMain.sIfDevIdProp];
            string                 sDHCPServer = null;
            string                 sIPAddress  = null;
            string                 sIPSubnet   = null;

            // Win32_NetworkAdapterConfiguration
            ManagementObject       oMoWnac = oGetManagementObject(oMocWnac, sGuid, oCmcWnac.sGuidProp);
            if (oMoWnac == null)
            {
                if (bDevEnv)
                {
                    eShowMsg("UpdateInterface(): oMoWnac == null");
                }
            }
            else
            {
                sIPAddress  = sPropertyValue(oMoWnac, "IPAddress");
                sIPSubnet   = sPropertyValue(oMoWnac, "IPSubnet");
                sDHCPServer = sPropertyValue(oMoWnac, "DHCPServer");
                // Only the configuration object found is disposed; the collection belongs to the
                // caller.
                oMoWnac.Dispose();
            }

            // CIM_LogicalDevice
            bool               bNet     = false;
            ManagementObject   oMoCld   = null;

            // The first device whose Status is set and whose device id equals sPNPDevID ignoring
            // case wins; the collection is walked once per adapter.
            foreach (ManagementObject oMo in oMocCld)
            {
                if (oMo["Status"] != null  &&  string.Compare(sPropertyValue(oMo, oStgsMain.sIfDevIdProp), sPNPDevID, true) == 0)
                {
                    oMoCld = oMo;
                    break;
                }
            }

            if (oMoCld == null)
            {
                if (bDevEnv)
                {
                    eShowMsg("UpdateInterface(): oMoCld == null");
                }
            }
            else
            {
                // Any Status other than "OK" leaves bNet false.
                bNet   = (string)oMoCld["Status"] == "OK";
                oMoCld.Dispose();
            }

            // Min と Max
            DateTime      dtMin = oCmcMna.dtMoc;
            DateTime      dtMax = oCmcMna.dtMoc;

            foreach (DateTime dt in new[] {oCmcWnac.dtMoc, oCmcCld.dtMoc})
            {
                if (dt < dtMin)
                {
                    dtMin = dt;
                }
                else if (dt > dtMax)
                {
                    dtMax = dt;

                }
            }

            // 反映
            CSettings.CInterface   oUser;

            // An existing entry keeps its other state flags and gains Exist; every data field is
            // overwritten.
            if (oStgsMain.dcInterface.TryGetValue(sGuid, out oUser))
            {
                oUser.bEnabled          = bNet;
                oUser.iMediaConnectState = iState;
                oUser.bLocked           = bLocked;
                oUser.eState            = oUser.eState | EState.Exist;

                oUser.sId               = sId;
                oUser.sPNPDevID         = sPNPDevID;
                oUser.sDHCPServer       = sDHCPServer;
                oUser.sIPAddress        = sIPAddress;
                oUser.sNetworkAddresses = sNAddress;
                oUser.sIPSubnet         = sIPSubnet;
                oUser.sIfDescription    = sIfDescr;
                oUser.dtDateMin         = dtMin;
                oUser.dtDateMax         = dtMax;
            }
            else
            {
                // A new entry starts with state EState.Show.
                oUser = new CSettings.CInterface
                {
                    bEnabled          = bNet,
                    iMediaConnectState = iState,
                    bLocked           = bLocked,
                    eState            = EState.Show,

                    sId               = sId,
                    sPNPDevID         = sPNPDevID,
                    sDHCPServer       = sDHCPServer,
                    sIPAddress        = sIPAddress,
                    sNetworkAddresses = sNAddress,
                    sIPSubnet         = sIPSubnet,
                    sIfDescription    = sIfDescr,

                    dtDateMin         = dtMin,
                    dtDateMax         = dtMax
                };
                oStgsMain.dcInterface.Add(sGuid, oUser);
            }
        }


        /// <summary>
        /// Shows the menu for choosing the interfaces that commands act on. It requeries WMI when
        /// forced, when bUpdateEachTime is set or when bUpdateIfReq marks a pending refresh;
        /// otherwise it lists dcInterface as last merged. Each entry becomes a checkable row,
        /// enabled only when Exist is set, checked when Selected is set, and tagged
        /// {EMenu.Interface, entry} for the ItemClicked handler.
        /// </summary>
        private static void ShowSelectNetwork(bool bUpdate)
        {
            bool bRequery = bUpdate  ||  oStgsMain.bUpdateEachTime || bUpdateIfReq;

            // The wait window appears only when a query will run, and is closed under the same
            // condition.
            if (bRequery) CWait.Show("ネットワーク調査中です。\r\nお待ちください。");

            if (oMenuIf == null)
            {   // 作成
                oMenuIf = new ContextMenuStrip();

                dcCMenuCancel.Add(oMenuIf, new[] {ToolStripDropDownCloseReason.ItemClicked});

                oMenuIf.Closing         += ContextMenuClosing;
                oMenuIf.ItemClicked     += oMenuOndemandClicked;
                oMenuIf.PreviewKeyDown  += DropDownMenuPreviewKeyDown;

                // The title's Tag {EMenu.ShowSelectNetwork} lets a right click on it rebuild this
                // menu with a fresh query.
                ToolStripMenuItem oItem = (ToolStripMenuItem)oMenuIf.Items.Add("コマンド対象ネットワーク選択");
                oItem.Tag = new object[]{EMenu.ShowSelectNetwork};
                SetMenuTitle(oItem, true);
            }
            else
            {   // 再利用
                // Walks backward down to row 1, keeping the title; disposing a ToolStripItem
                // removes it from its owner, so going backward keeps the remaining indices valid.
                for (int i = oMenuIf.Items.Count - 1;  i >= 1;  i--)
                {
                    MenuDisposeItems(oMenuIf.Items[i]);
                }
            }

            // Numbers the rows for their shortcut suffix; the first entry gets sShortcutText[0],
            // and numbering wraps as sSc describes.
            int iIndex = 0;
            if (bRequery) UpdateInterface();

            foreach (var oEntry in oStgsMain.dcInterface)
            {
                CSettings.CInterface       oChk   = oEntry.Value;
                ToolStripMenuItem          oItem  = (ToolStripMenuItem)oMenuIf.Items.Add(oChk.sId + sSc(iIndex++));

                oItem.Enabled       = (oChk.eState & EState.Exist) != 0;
                oItem.Checked       = (oChk.eState & EState.Selected) != 0;
                oItem.CheckOnClick  = true;
                oItem.Tag           = new object[] {EMenu.Interface, oChk};

                AddMenuNetState(oEntry, oItem, true);
            }

            if (bRequery) CWait.Close();

            ShowContextMenu(oMenuIf);
        }


        /// <summary>
        /// Disposes every item, title included, from last to first, which leaves the menu empty.
        /// </summary>
        private static void MenuDisposeItems(ContextMenuStrip oCMenu)
        {
            int iCount = oCMenu.Items.Count;

            if (iCount > 0)
            {
                for (int i = iCount-1;  i >= 0;  i--)
                {
                    MenuDisposeItems(oCMenu.Items[i]);
                }
            }
        }


        /// <summary>
        /// Disposes an item after first descending into its submenu rows, last to first; only
        /// children that are ToolStripMenuItem are visited.
        /// </summary>
        internal static void MenuDisposeItems(ToolStripItem oItem)
        {
            if (oItem is ToolStripMenuItem)
            {
                ToolStripMenuItem oMenu = (ToolStripMenuItem) oItem;
                int               iCount = oMenu.DropDownItems.Count;

                if (iCount > 0)
                {
                    for (int i = iCount-1;  i >= 0;  i--)
                    {
                        ToolStripItem     oChild = oMenu.DropDownItems[i];

                        if (oChild is ToolStripMenuItem)
                        {
                            MenuDisposeItems(oChild);
                        }
                    }
                }
            }

            oItem.Dispose();
        }


        /// <summary>
        /// Stores the grab point only for a plain left press; TitleMouseMove uses it as the drag
        /// offset.
        /// </summary>
        private static void TitleMouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left  &&  Control.ModifierKeys == 0)
            {
                oTitleMouseDown = e.Location;
            }
        }


        /// <summary>
        /// Handles a released button on a title row. Shift closes the menu whatever the button, and
        /// also exits the application when the Tag is the boolean false. A plain right click
        /// rebuilds the menu named by the Tag's EMenu with fresh data, and a plain middle click
        /// copies the menu through CCopyMenu and closes it unless the Tag is false.
        /// </summary>
        private static void TitleMouseUp(object sender, MouseEventArgs e)
        {
            Keys              oKeys        = Control.ModifierKeys;
            ToolStripItem     oToolStripItem = (ToolStripItem)sender;
            ContextMenuStrip  oCMenu       = (ContextMenuStrip)oToolStripItem.Owner;
            object            oTag         = oToolStripItem.Tag;

            if ((oKeys & Keys.Shift) != 0)
            {   // シフトが押されていたら閉じる
                oCMenu.Close();

                if ((oTag is bool) && ((bool)oTag == false))
                {
                    Application.Exit();
                    // Application.Exit returns to its caller, so iReturn is still set.
                    iReturn = 0;
                }

                return;
            }

            switch (e.Button)
            {
            case MouseButtons.Right:
                // Only Tags shaped as object[] with an EMenu in slot 0 are acted on.
                if (oKeys == 0  &&  oTag is object[]  &&  ((object[])oTag)[0] is EMenu)
                {
                    object[] oData = (object[])oTag;

                    switch ((EMenu)oData[0])
                    {
                    case EMenu.ShowValue:
                        oCMenu.Hide();
                        // Uses the class and mode stored in Tag slots 1 and 2.
                        ShowPropertyValues((CSettings.CMClass)oData[1], true, (bool)oData[2]);
                        break;

                    case EMenu.ShowEventLog:
                        oCMenu.Hide();
                        ShowEventLog(true);
                        break;

                    case EMenu.ShowSelectNetwork:
                        // The menu is hidden only when this title belongs to oMenuIf; the requery
                        // and show happen either way.
                        if (oCMenu == oMenuIf)
                        {
                            oCMenu.Hide();
                        }
                        ShowSelectNetwork(true);
                        break;
                    }
                }

                break;

            case MouseButtons.Middle:
                if (oKeys == 0)
                {
                    Library.CCopyMenu.Copy(oToolStripItem.Owner);
                    // The menu stays open only when the Tag is the boolean false; a null or array
                    // Tag closes it.
                    if ((!(oTag is bool)) || ((bool) oTag))
                    {
                        oCMenu.Close();
                    }
                }

                break;
            }
        }


        /// <summary>
        /// Drags the menu while the left button is held. The mouse position is relative to the
        /// title item, which moves with the menu, so its offset from the stored grab point is the
        /// distance still to move; grabbed at (10, 5) and now at (14, 7), the menu moves 4 right
        /// and 2 down.
        /// </summary>
        private static void TitleMouseMove(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
            {
                return;
            }

            ContextMenuStrip   oMenu = (ContextMenuStrip)((ToolStripItem)sender).Owner;

            oMenu.Left += e.X - oTitleMouseDown.X;
            oMenu.Top += e.Y - oTitleMouseDown.Y;

            // With a designated location, the new position is saved and the settings marked
            // modified, except for the menu in the class field oMenu, which the local name shadows
            // here.
            if (oStgsMain.bDesignatedLocation  &&  oMenu != RestartNet.oMenu)
            {
                oStgsMain.oLocation.X = oMenu.Left;
                oStgsMain.oLocation.Y = oMenu.Top;

                oStgsMain.bModified = true;
            }
        }


        /// <summary>
        /// Prepares the shared display menu oDisp for a new listing: creates it once, then either
        /// adds the title row or disposes every row after the existing title and renames it. It
        /// gets no ItemClicked handler. The caller adds the rows afterwards.
        /// </summary>
        private static void InitDisp(string sTitle, bool bShowCheck)
        {
            if (oDisp == null)
            {
                oDisp             = new ContextMenuStrip();

                dcCMenuCancel.Add(oDisp, new[] { ToolStripDropDownCloseReason.ItemClicked });

                oDisp.Closing        += ContextMenuClosing;
                oDisp.PreviewKeyDown += DropDownMenuPreviewKeyDown;

                oDisp.ShowImageMargin = false;
            }

            // The title is added only to an empty menu, which includes one emptied by
            // MenuDisposeItems(ContextMenuStrip).
            if (oDisp.Items.Count == 0)
            {
                SetMenuTitle(oDisp.Items.Add(sTitle));
            }
            else
            {
                // Keeps row 0 and disposes the rest, last to first, as ShowSelectNetwork does.
                for (int i = oDisp.Items.Count - 1;  i >= 1;  i--)
                {
                    MenuDisposeItems(oDisp.Items[i]);
                }

                oDisp.Items[0].Text = sTitle;
            }

            oDisp.ShowCheckMargin = bShowCheck;
        }


        /// <summary>
        /// Queries only Status and the configured device id property from the logical device class,
        /// skipping rows where either is null; with class X and property Y the query reads "SELECT
        /// Status,Y FROM X WHERE Status IS NOT NULL AND Y IS NOT NULL". ReturnImmediately false
        /// makes Get run synchronously, and the timestamp is taken after it returns. The searcher
        /// is disposed here, while the collection stays in oCmcCld for the caller to dispose.
        /// </summary>
        private static void GetManagementObjectCollectionCldForIf()
        {
            string             sFilter = string.Format("SELECT Status,{1} FROM {0} WHERE Status IS NOT NULL AND {1} IS NOT NULL", oCmcCld.sName, oStgsMain.sIfDevIdProp);
            EnumerationOptions oEnum   = new EnumerationOptions();

            oEnum.ReturnImmediately = false;

            ManagementObjectSearcher   oSearch = new ManagementObjectSearcher(oCmcCld.sScope, sFilter, oEnum);
            oCmcCld.oMoc  = oSearch.Get();
            oCmcCld.dtMoc = DateTime.Now;
            oSearch.Dispose();
        }


        /// <summary>
        /// Styles an item as a title and attaches the drag and click handlers. Handlers are added
        /// on every call, so it must run once per item; each caller in this file passes a freshly
        /// created item. bUpdate picks csTitleTooltipUpdate over csTitleTooltip, used only when
        /// title tooltips are enabled.
        /// </summary>
        private static void SetMenuTitle(ToolStripItem oItem, bool bUpdate = false)
        {
            oItem.ForeColor = oStgsMain.oMenuTitleForeColor;
            oItem.BackColor = oStgsMain.oMenuTitleBackColor;

            if (oStgsMain.bMenuTitleTooltip)
            {
                oItem.ToolTipText = bUpdate ? csTitleTooltipUpdate : csTitleTooltip;
            }

            oItem.MouseDown     += TitleMouseDown;
            oItem.MouseUp       += TitleMouseUp;
            oItem.MouseMove     += TitleMouseMove;
        }

#region イベントログ
        /// <summary>
        /// Shows the event log menu, reusing the last build unless bUpdate or a pending
        /// bUpdateEventLog asks for a new read. A new read starts the fetch worker and the status
        /// worker, which are created together on first use; the menu itself is built later in the
        /// completion handler.
        /// </summary>
        private static void ShowEventLog(bool bUpdate)
        {
            if (!bUpdate  &&  !bUpdateEventLog  &&  oEventLog != null)
            {
                // A fresh build titles row 0 with the plain title while Tag holds the title with
                // the fetch time, so a reshown cached menu displays when its data was read.
                oEventLog.Items[0].Text = (string)oEventLog.Tag;
                ShowContextMenu(oEventLog);
            }
            else
            {   // 更新
                CWait.Show("イベントログ取得中です。\r\nお待ちください。");

                if (oBkWorker == null)
                {
                    oBkWorker = new BackgroundWorker();
                    oBkWorker.DoWork += oBkWorkerPrepEventLog;
                    oBkWorker.ProgressChanged += oBkWorker_ProgressChanged;
                    oBkWorker.WorkerReportsProgress = true;
                    oBkWorker.RunWorkerCompleted += oBkWorker_RunWorkerCompleted;

                    oBkStatus    = new BackgroundWorker();
                    oBkStatus.DoWork += oBkStatus_DoWork;
                }

                // A fetch still running serves this request too, and the status worker is started
                // again only once its last run has ended.
                if (!oBkWorker.IsBusy) oBkWorker.RunWorkerAsync();
                if (!oBkStatus.IsBusy) oBkStatus.RunWorkerAsync();
            }
        }


        //ワーカースレッドで実行されるイベントハンドラ
        //（フォームのスレッドとは、別のスレッドによって実行される。）
        private static void oBkStatus_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on a worker thread while the fetch is busy and not cancelled. It sleeps until
            // CWait.dtNext but never longer than iWaitUpdateInterval, and the full interval once
            // dtNext has passed; with an interval of 500 and dtNext 120 ms away it sleeps 120. It
            // reports through oBkWorker, the worker that has WorkerReportsProgress and a
            // ProgressChanged handler.
            while (oBkWorker.IsBusy  &&  !oBkWorker.CancellationPending)
            {
                double dt = (CWait.dtNext - DateTime.Now).TotalMilliseconds;
                System.Threading.Thread.Sleep(dt <= 0  ||  dt > oStgsMain.iWaitUpdateInterval ?  oStgsMain.iWaitUpdateInterval : (int)dt);
                oBkWorker.ReportProgress(0, CWait.iCurrent);
            }
        }


        //フォームのスレッドで実行されるイベントハンドラ
        private static void oBkWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A cancelled run shows nothing. BackgroundWorker clears CancellationPending before
            // this handler runs, so the run says so through e.Cancelled.
            if (e.Cancelled) return;

            // The fetch presets this message and clears it only after building at least one row,
            // so a non-null value means loEvent was not rebuilt; the old menu is left as it was.
            if (sBkWorkerError != null)
            {
                CWait.Close();
                MessageBox.Show(sBkWorkerError, sMyName + " イベントログ", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }

            if (oEventLog == null)
            {   // 作成
                oEventLog = new ContextMenuStrip();
                oEventLog.ShowImageMargin = false;

                dcCMenuCancel.Add(oEventLog, new[] { ToolStripDropDownCloseReason.ItemClicked });

                oEventLog.Closing        += ContextMenuClosing;
                oEventLog.PreviewKeyDown += DropDownMenuPreviewKeyDown;

                // Row 0 gets loEvent[1], the plain title; loEvent[0], which carries the fetch
                // time, is kept in Tag for ShowEventLog.
                ToolStripMenuItem oToolItem = (ToolStripMenuItem)oEventLog.Items.Add(loEvent[1].Text);
                oToolItem.Tag = new object[]{EMenu.ShowEventLog, true};
                SetMenuTitle(oToolItem, true);
            }
            else
            {   // 再利用
                for (int i = oEventLog.Items.Count - 1;  i > 0;  i--)
                {
                    MenuDisposeItems(oEventLog.Items[i]);
                }

                oEventLog.Items[0].Text = loEvent[1].Text;
            }

            // The check margin appears only when System entries are merged, because only then can
            // rows carry Checked or Indeterminate marks.
            oEventLog.ShowCheckMargin = oStgsMain.bSysResumeLog;

            oEventLog.Tag = loEvent[0].Text;

            // Rows start at index 2, after the two title entries.
            for (int i = 2; i < loEvent.Count;  i++)
            {
                CEventItem oEvent = loEvent[i];

                ToolStripMenuItem oToolItem = (ToolStripMenuItem)oEventLog.Items.Add(oEvent.Text);
                oToolItem.ToolTipText = oEvent.TooltipText;
                oToolItem.CheckState = oEvent.CheckState;
            }

            CWait.Close();
            ShowContextMenu(oEventLog);
            // Cleared only after a successful build, so a failed or cancelled read leaves the
            // request pending.
            bUpdateEventLog = false;
        }


        //フォームスレッドで実行されるイベントハンドラ
        private static void oBkWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Two payloads arrive: an int counter from the loops and the status worker, or an
            // object[] of wait text and counter when a new phase starts.
            object oUserState = e.UserState;

            if (oUserState is int)
            {
                CWait.iCurrent = (int)oUserState;
            }
            else
            {
                object[] oData = (object[])oUserState;
                CWait.sWaitText = (string)oData[0];
                CWait.iCurrent = (int)oData[1];
            }
        }


        //ワーカースレッドで実行されるイベントハンドラ
        //（フォームのスレッドとは、別のスレッドによって実行される。）
        private static void oBkWorkerPrepEventLog(object sender, DoWorkEventArgs e)
        {
            // Reads the newest application-log entries with source csLogSource, up to iLogMax,
            // and, when bSysResumeLog is set, merges entries of the System-log source named below
            // in time order. It then builds loEvent: index 0 is the title with the fetch time,
            // index 1 the plain title, then one row per entry from oldest to newest. Every
            // examined entry advances iCounter for the wait display. Cancellation is switched on
            // here on every run.
            oBkWorker.WorkerSupportsCancellation = true;

            DateTime             dtNow        = DateTime.Now;
            int                  iLogMax      = oStgsMain.iLogItemsMax;
            sBkWorkerError = "ログがありません。";
            EventLog             oEvntLogApp  = null;
            EventLog             oEvntLogSys  = null;
            EventLogEntry        oEvntEnd     = null;
            int                  iCounter     = 0;

            // When the log does not exist or holds no entries, the preset error stays and the
            // completion handler reports it.
            if (EventLog.Exists(csLogName, "."))
            {
                oEvntLogApp = new EventLog(csLogName);
                List<EventLogEntry> loLog = new List<EventLogEntry>();

                EventLogEntryCollection oLogEntryCollApp = oEvntLogApp.Entries;
                if (oLogEntryCollApp.Count > 0)
                {
                    oBkWorker.ReportProgress(0, new object[]{"アプリケーションのログを取得しています。", iCounter});

                    // EventLog entries are indexed oldest first, so walking down from Count - 1
                    // gives newest first, and loLog stays ordered newest to oldest.
                    for (int i = oLogEntryCollApp.Count - 1;  i >= 0;  --i)
                    {
                        // The assignment copies the pending flag into e.Cancel and breaks when it
                        // is set.
                        if (e.Cancel = oBkWorker.CancellationPending) break;
                        oBkWorker.ReportProgress(0, ++iCounter);
                        EventLogEntry oLogApp   = oLogEntryCollApp[i];
                        if (oLogApp.Source != csLogSource) continue;

                        // 追加
                        loLog.Add(oLogApp);
                        // With iLogMax 100 the read stops at the 100th matching entry, however
                        // many others were skipped.
                        if (loLog.Count == iLogMax) break;
                    }

                    if (oStgsMain.bSysResumeLog)
                    {   // システムとマージする
                        // 日時
                        DateTime dtLast = loLog.Count < iLogMax ? DateTime.MinValue : loLog[loLog.Count-1].TimeGenerated;

                        // A cancel from the loop above also lands here, since the pending flag is
                        // still set.
                        if (oBkWorker.CancellationPending)
                        {
                            e.Cancel = true;
                            oEvntLogApp.Dispose();
                            return;
                        }

                        string s = "アプリケーションのログ取得数 " + loLog.Count.ToString("#,0") + "、処理数 " + iCounter.ToString("#,0");
                        s += "\r\nシステムのログを取得しています。";
                        oBkWorker.ReportProgress(0, new object[]{s, iCounter});

                        oEvntLogSys = new EventLog("System");
                        EventLogEntryCollection oLogEntryCollSys = oEvntLogSys.Entries;

                        // Declared outside the loop so the code after it can tell whether the walk
                        // reached the oldest System entry.
                        int i;
                        for (i = oLogEntryCollSys.Count - 1;  i >= 0;  --i)
                        {
                            EventLogEntry oLogSys   = oLogEntryCollSys[i];
                            // System entries are also walked newest first, so once one is older
                            // than the cutoff on a full list, all later ones are too.
                            if ((loLog.Count == iLogMax  &&  oLogSys.TimeGenerated < dtLast)  ||  (e.Cancel = oBkWorker.CancellationPending)) break;

                            oBkWorker.ReportProgress(0, ++iCounter);
                            if (oLogSys.Source != "Microsoft-Windows-Power-Troubleshooter") continue;

                            // Inserts before the first entry older than the System entry, keeping
                            // newest-first order; a System entry older than every kept entry is
                            // not added. Example with iLogMax 3: [10:05, 10:03, 10:01] plus a
                            // System entry at 10:02 becomes [10:05, 10:03, 10:02, 10:01], then
                            // 10:01 is dropped and dtLast becomes 10:02.
                            for (int j = 0; j < loLog.Count;  j++)
                            {
                                if (oLogSys.TimeGenerated > loLog[j].TimeGenerated)
                                {   // システムログを挿入
                                    loLog.Insert(j, oLogSys);

                                    if (loLog.Count > iLogMax)
                                    {   // オーバーフロー
                                        loLog.RemoveAt(iLogMax);
                                        dtLast = loLog[iLogMax-1].TimeGenerated;
                                    }

                                    break;
                                }
                            }
                        }

                        // i is -1 only when the walk ran past the oldest System entry rather than
                        // stopping at the cutoff or a cancel, so that entry's time marks where
                        // System coverage starts.
                        if (loLog.Count > 0  &&  oLogEntryCollSys.Count > 0  &&  i == -1)
                        {   // システムログの最古より古い
                            oEvntEnd = oLogEntryCollSys[0];
                        }
                    }

                    int iItems = loLog.Count;

                    if (iItems > 0)
                    {   // 表示用アイテムを作成
                        // Full dates are used when the oldest entry's year differs from the year
                        // one hour ahead; in the last hour of a year this already holds for
                        // entries of the current year.
                        bool               bYear  = loLog[iItems-1].TimeGenerated.Year != (dtNow.AddHours(1)).Year;
                        string             sTimeF = bYear ? "{0:yyyy/MM/dd (ddd) HH:mm:ss}" : "{0:M/d (ddd) HH:mm:ss}";
                        string             sTitle;

                        sTimeF += " {1}";
                        sTitle = oStgsMain.bSysResumeLog ? "イベントログ （✔は外部イベント）" : "イベントログ";

                        // loEvent is cleared only once there is something to show, so an empty
                        // read keeps the previous list.
                        loEvent.Clear();
                        loEvent.Add(new CEventItem { Text = sTitle + " " + string.Format(sTimeF, dtNow, "取得") });
                        loEvent.Add(new CEventItem { Text = sTitle, CheckState = CheckState.Unchecked, TooltipText = null});

                        // Walks loLog backward, so rows run oldest to newest. A cancel here leaves
                        // loEvent partly rebuilt; the completion handler skips cancelled runs.
                        for (int i = iItems - 1;  i >= 0;  i--)
                        {
                            if (e.Cancel = oBkWorker.CancellationPending) break;

                            oBkWorker.ReportProgress(0, ++iCounter);
                            EventLogEntry oLogApp   = loLog[i];

                            // The marker goes before the first row newer than the oldest System
                            // entry, which is where System entries begin to be present; it is
                            // added once at most.
                            if (oEvntEnd != null  &&  oEvntEnd.TimeGenerated < oLogApp.TimeGenerated)
                            {   // システムログの最古より新しくなった位置に挿入
                                loEvent.Add(new CEventItem { Text = string.Format(sTimeF, oEvntEnd.TimeGenerated, "（システムログの最古）"), TooltipText = "この時刻より古いシステムログはありません。", CheckState = CheckState.Indeterminate});
                                oEvntEnd = null;
                            }

                            // メッセージの 1 行目
                            string sMessage = oLogApp.Message;
                            // Keeps the first line only; a message that starts with a line break
                            // (index 0) is kept whole.
                            int iIndex = sMessage.IndexOf("\r\n");
                            if (iIndex > 0)
                            {
                                sMessage = sMessage.Substring(0, iIndex);
                            }
                            // Doubled so the menu shows a literal ampersand instead of a mnemonic.
                            sMessage = sMessage.Replace("&", "&&");

                            // メニュー用 ToolTipText
                            string sTipText = null;
                            // Entries from other sources show their source and full message; own
                            // entries get a tooltip only when their text was cut to one line.
                            if (oLogApp.Source != csLogSource)
                            {
                                sTipText = "ソース: " + oLogApp.Source + "\r\n" + oLogApp.Message;
                            }
                            else if (iIndex > 0)
                            {
                                sTipText = oLogApp.Message;
                            }
                            loEvent.Add(new CEventItem { Text = string.Format(sTimeF, oLogApp.TimeGenerated, sMessage), TooltipText = sTipText, CheckState = oLogApp.Source != csLogSource ? CheckState.Checked : CheckState.Unchecked});
                        }

                        // 戻りを設定
                        sBkWorkerError = null;
                    }
                }
            }

            // The cancel path above disposes the application log itself before returning, when the
            // System log is not open yet.
            if (oEvntLogApp != null) oEvntLogApp.Dispose();
            if (oEvntLogSys != null) oEvntLogSys.Dispose();
        }
#endregion イベントログ


        /// <summary>
        /// Returns ApplicationData\ProductName\ProductName plus sAppend plus ".xml"; for product P
        /// and suffix "-2" that is "&lt;ApplicationData&gt;\P\P-2.xml".
        /// </summary>
        private static string sStgsPath(string sAppend)
        {
            string        sName  = Application.ProductName;
            return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), sName), sName + sAppend + ".xml");
        }


        /// <summary>
        /// Writes the message to the log when bLog is set and shows it unless bNoMessage is set;
        /// both, either or neither can happen.
        /// </summary>
        private static void LogAndShowMsg(string sMsg)
        {
            if (bLog)
            {
                WriteLog(sMsg);
            }

            if (!bNoMessage)
            {
                eShowMsg(sMsg);
            }
        }
    }
}
