/*
 * Builds and refreshes WinForms menus from WMI network-adapter data, runs adapter methods under
 * optional state conditions, and prepares the settings and WMI classes this all depends on.
 * InitAndFillSettings must run first: it fills default settings, creates the CManagementClass
 * wrappers and, in expert mode, the per-class property tables that InitExpertProp merges from each
 * class's property list. The menu builders (MenuClassValue, MenuClassValueEachNet,
 * AddOndemandMenu) read the shared oStgsMain and oStgsExpert settings, refresh a class's instance
 * collection, and turn property values into menu text through sPropertyValue. They report progress
 * through the shared CWait counters. bExecuteCommand fetches a fresh MSFT_NetAdapter instance,
 * checks the requested conditions with bNetState, and optionally asks for confirmation. It then
 * invokes the method through ExecuteMethodMna and records the outcome in the log and, during a
 * Resume run, in the capped loLog history.
 */
namespace RestartNet
{
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.WindowsAPICodePack.Net;

    static partial class RestartNet
    {
        /// <summary>
        /// Adds one choice to the copy-depth submenu and checks it when sValue equals the depth
        /// level stored in the settings. The Tag pair (EMenu.CopyDepthLevel, value) is what a click
        /// handler needs to store the new level.
        /// </summary>
        static void AddCopyDepthItem(ToolStripMenuItem oParent, string sMenu, string sValue, int iSc)
        {
            ToolStripMenuItem oItem;

            // The caption is sMenu with the sSc suffix for iSc appended.
            oItem = (ToolStripMenuItem)oParent.DropDownItems.Add(sMenu + sSc(iSc));
            oItem.Checked = oStgsMain.oMenuCopy.sDepthLevel == sValue;
            // The match is an exact string comparison, so at most one item is checked when the
            // stored values are distinct.
            oItem.Tag = new object[] { EMenu.CopyDepthLevel, sValue };
        }
        /// <summary>
        /// Appends a top-level help menu with two plain text items; oHandler receives their clicks
        /// through DropDownItemClicked on the parent item.
        /// </summary>
        static void AddHelpMenu(ToolStripItemClickedEventHandler oHandler)
        {
            ToolStripMenuItem oHelpMenu;
            ToolStripDropDownMenu oHelp;

            oHelpMenu = (ToolStripMenuItem)oMenu.Items.Add("ヘルプ(&H)");
            oHelp = (ToolStripDropDownMenu)oHelpMenu.DropDown;
            // Both margins are hidden because the two help items carry neither images nor check
            // marks.
            oHelp.ShowImageMargin = false;
            oHelp.ShowCheckMargin = false;
            // Every drop-down built in this file gets DropDownMenuPreviewKeyDown, so keyboard
            // handling is the same across menus.
            oHelp.PreviewKeyDown += new PreviewKeyDownEventHandler(DropDownMenuPreviewKeyDown);
            // The items get no Tag, so oHandler has to tell them apart some other way, for example
            // by their text or position.
            oHelpMenu.DropDownItemClicked += oHandler;

            oHelpMenu.DropDownItems.Add("説明書を開く(&H)");
            oHelpMenu.DropDownItems.Add("バージョン情報(&V)");
        }
        /// <summary>
        /// Fills oMClass.oCMenu with one item per property whose state has the Exist flag. Each
        /// item holds one line per instance, "identifier: value". With bUpdate the instance
        /// collection is re-queried and existing sub-items are disposed and rebuilt. With bSelect
        /// every item is tagged for property selection and made visible.
        /// </summary>
        static void MenuClassValue(CSettings.CMClass oMClass, bool bUpdate, bool bSelect)
        {
            string sId;
            bool bHideNullId, bHideNullVal;
            ContextMenuStrip oCMenu;
            ToolStripMenuItem oMi = null;
            // The first two items of the context menu are fixed entries, so property items start
            // at position 2.
            int iMi = 2;
            bool bNameOnly;


            sId = oMClass.sIdentifier;
            bHideNullId = oStgsExpert.bHideNullId;
            bHideNullVal = oStgsExpert.bHideNullValue;
            oCMenu = oMClass.oCMenu;
            // A menu with only its two fixed items has never been filled, so property items are
            // created now; otherwise the existing items are reused in the same order.
            bNameOnly = oCMenu.Items.Count == 2;
            if (bUpdate)
            {
                if (oMClass.oCmc.oMoc != null)
                {
                    oMClass.oCmc.oMoc.Dispose();
                }
                // Any previous collection is disposed before it is replaced, so only one set of
                // WMI objects stays open per class.
                GetManagementObjectCollection(oMClass);
            }
            // Progress counts one unit per property and instance. For example, 40 properties and 3
            // instances give a total of 120.
            CWait.iTotal = oMClass.dcProperty.Count * oMClass.oCmc.oMoc.Count;
            foreach (KeyValuePair<string, EState> kvpProp in oMClass.dcProperty)
            {
                string sKey;
                EState eFState;

                sKey = kvpProp.Key;
                eFState = kvpProp.Value;
                // A property that is not present in the class still advances progress by one full
                // round of instances, so iCurrent can reach iTotal. It gets no item, so reuse by
                // position relies on the same properties carrying Exist on every call.
                if ((eFState & EState.Exist) == 0)
                {
                    CWait.iCurrent += oMClass.oCmc.oMoc.Count;
                    continue;
                }
                if (bNameOnly)
                {
                    oMi = (ToolStripMenuItem)oCMenu.Items.Add(sKey);
                    if (oMClass.dcProperty[sKey] == EState.Show)
                    {
                        oMi.Checked = true;
                    }
                    oMi.DropDownItemClicked += new ToolStripItemClickedEventHandler(oMenuOndemandClicked);
                }
                else
                {
                    // Positional reuse: the nth existing property in dcProperty maps to item 2+n.
                    oMi = (ToolStripMenuItem)oCMenu.Items[iMi++];
                    if (bUpdate)
                    {
                        // Sub-items are disposed from the end so the indices of the ones not yet
                        // visited stay valid.
                        for (int i = oMi.DropDownItems.Count - 1; 0 <= i; i--)
                        {
                            MenuDisposeItems(oMi.DropDownItems[i]);

                        }
                    }
                }
                // A null Tag outside selection mode keeps a click on the item itself from being
                // read as a property selection.
                oMi.Tag = bSelect ? new object[] { EMenu.SelectProperty, oMClass, sKey } : null;

                ToolStripDropDownMenu oMiDD;
                oMiDD = (ToolStripDropDownMenu)oMi.DropDown;
                oMiDD.ShowImageMargin = false;
                oMiDD.ShowCheckMargin = false;
                // A reused item has the handlers already, so they are taken off before they are added.
                oMiDD.Closing -= ToolStripDropDownClosing;
                oMiDD.PreviewKeyDown -= DropDownMenuPreviewKeyDown;
                oMiDD.Closing += new ToolStripDropDownClosingEventHandler(ToolStripDropDownClosing);
                oMiDD.PreviewKeyDown += new PreviewKeyDownEventHandler(DropDownMenuPreviewKeyDown);
                // Without bUpdate the existing sub-items are kept as they are; only the Tag,
                // visibility and enabled state are refreshed.
                if (bUpdate)
                {
                    foreach (ManagementObject oMo in oMClass.oCmc.oMoc)
                    {
                        string sIdVal, sPropVal;

                        CWait.iCurrent++;
                        // For the CIM_LogicalDevice class, with the network-only option set, an
                        // instance is kept only when its Status is not null, its device-ID
                        // property is not null, and that ID matches, ignoring case, the sPNPDevID
                        // of an interface whose state is Show.
                        if (oMClass == oStgsExpert.oMClassCld)
                        {
                            string sIfDevId;

                            if (oStgsExpert.bCmdNetOnly)
                            {
                                if ((string)oMo["Status"] == null)
                                {
                                    continue;
                                }
                                else
                                if ((sIfDevId = (string)oMo[oStgsMain.sIfDevIdProp]) == null)
                                {
                                    continue;
                                }
                                else
                                {
                                    bool bExistInterface;

                                    bExistInterface = false;
                                    foreach (CSettings.CInterface oInfo in oStgsMain.dcInterface.Values)
                                    {
                                        if (oInfo.eState == EState.Show &&
                                            string.Compare(sIfDevId, oInfo.sPNPDevID, true) == 0)
                                        {
                                            bExistInterface = true;
                                            break;
                                        }
                                    }
                                    if (!bExistInterface)
                                    {
                                        continue;
                                    }
                                }
                            }
                        }
                        else
                        if (oStgsExpert.bCmdNetOnly && oMClass.oCmc.sGuidProp != null)
                        {
                            string sGuid;
                            CSettings.CInterface oInfo;

                            // For other classes with a GUID property, an instance is kept only
                            // when its non-empty GUID is a key of dcInterface and that interface's
                            // state is Show. Classes without a GUID property are not filtered.
                            sGuid = (string)oMo[oMClass.oCmc.sGuidProp];
                            if (sGuid == null || sGuid.Length == 0 || !oStgsMain.dcInterface.TryGetValue(sGuid, out oInfo) || oInfo.eState != EState.Show)
                            {
                                continue;
                            }
                        }

                        // A missing identifier or value is either skipped or replaced by
                        // sNullSign, as the two expert hide options decide.
                        sIdVal = sPropertyValue(oMo, sId);
                        if (sIdVal == null)
                        {
                            if (bHideNullId)
                            {
                                continue;
                            }
                            sIdVal = oStgsExpert.sNullSign;
                        }
                        sPropVal = sPropertyValue(oMo, sKey);
                        if (sPropVal == null)
                        {
                            if (bHideNullVal)
                            {
                                continue;
                            }
                            sPropVal = oStgsExpert.sNullSign;
                        }
                        // Ampersands are doubled because a ToolStrip item would otherwise read "&"
                        // as a mnemonic marker and hide it.
                        oMi.DropDownItems.Add((sIdVal + ": " + sPropVal).Replace("&", "&&"));
                    }
                    // The flag is cleared only by an actual rebuild, which marks the class's data
                    // as current.
                    oMClass.bUpdate = false;

                }
                // && binds tighter than ||. Selection mode always shows the item. Otherwise the
                // state must be exactly Show, and the item must either have lines or have empty
                // values left visible.
                oMi.Visible = bSelect || eFState == EState.Show && (oMi.DropDownItems.Count != 0 || !bHideNullVal);
                // Write-only properties cannot be read, so their item stays in place but disabled,
                // with a tooltip saying so.
                if ((eFState & EState.WriteOnly) != 0)
                {
                    oMi.Enabled = false;
                    oMi.ToolTipText = "書き込み専用";
                }
            }
        }
        /// <summary>
        /// Builds the per-instance view in oMClass.oCMenuEachNet: one top item per instance, titled
        /// by its identifier, with a sub-item "property: value" for each property whose state is
        /// exactly Show. Items are overwritten in place, added when missing and disposed when
        /// surplus, so the menu length follows the current instance count.
        /// </summary>
        static void MenuClassValueEachNet(CSettings.CMClass oMClass, bool bUpdate)
        {
            // Without an update request nothing is changed, so the menu keeps its last contents.
            if (!bUpdate)
            {
                return;
            }

            string sId;
            bool bHideNullId, bHideNullVal;
            int iMi, iMis, iDDIs;
            ContextMenuStrip oCMenu;
            ToolStripMenuItem oMi;

            sId = oMClass.sIdentifier;
            bHideNullId = oStgsExpert.bHideNullId;
            bHideNullVal = oStgsExpert.bHideNullValue;
            // As in the property view, the first two items are fixed and the instance items start
            // at position 2.
            oCMenu = oMClass.oCMenuEachNet;
            iMi = 2;
            if (bUpdate)
            {
                if (oMClass.oCmc.oMoc != null)
                {
                    oMClass.oCmc.oMoc.Dispose();
                }
                GetManagementObjectCollection(oMClass);
            }
            // Progress counts one unit per instance and property, and every skipped instance adds
            // the full property count so iCurrent still reaches iTotal.
            CWait.iTotal = oMClass.oCmc.oMoc.Count * oMClass.dcProperty.Count;
            foreach (ManagementObject oMo in oMClass.oCmc.oMoc)
            {
                string sIdVal, sPropVal;

                if (oMClass == oStgsExpert.oMClassCld)
                {
                    string sIfDevId;

                    if (oStgsExpert.bCmdNetOnly)
                    {
                        if ((string)oMo["Status"] == null)
                        {
                            // The same network-only filters as in MenuClassValue apply here, but
                            // they act on whole instances.
                            CWait.iCurrent+=oMClass.dcProperty.Count;
                            continue;
                        }
                        else
                        if ((sIfDevId = (string)oMo[oStgsMain.sIfDevIdProp]) == null)
                        {
                            CWait.iCurrent+=oMClass.dcProperty.Count;
                            continue;
                        }
                        else
                        {
                            bool bExistInterface;

                            bExistInterface = false;
                            foreach (CSettings.CInterface oInfo in oStgsMain.dcInterface.Values)
                            {
                                if (oInfo.eState == EState.Show &&
                                    string.Compare(sIfDevId, oInfo.sPNPDevID, true) == 0)
                                {
                                    bExistInterface = true;
                                    break;
                                }
                            }
                            if (!bExistInterface)
                            {
                                CWait.iCurrent+=oMClass.dcProperty.Count;
                                continue;
                            }
                        }
                    }
                }
                else
                if (oStgsExpert.bCmdNetOnly && oMClass.oCmc.sGuidProp != null)
                {
                    string sGuid;
                    CSettings.CInterface oInfo;

                    sGuid = (string)oMo[oMClass.oCmc.sGuidProp];
                    if (sGuid == null || sGuid.Length == 0 || !oStgsMain.dcInterface.TryGetValue(sGuid, out oInfo) || oInfo.eState != EState.Show)
                    {
                        CWait.iCurrent+=oMClass.dcProperty.Count;
                        continue;
                    }
                }

                sIdVal = sPropertyValue(oMo, sId);
                if (sIdVal == null)
                {
                    if (bHideNullId)
                    {
                        CWait.iCurrent+=oMClass.dcProperty.Count;
                        continue;
                    }
                    sIdVal = oStgsExpert.sNullSign;
                }
                // Escaped once here, so the same text serves as the item caption.
                sIdVal = sIdVal.Replace("&", "&&");
                // When there are more instances than items, a new item is appended and given the
                // drop-down handlers; an existing item only gets its caption replaced.
                if (iMi >= oCMenu.Items.Count)
                {
                    oMi = (ToolStripMenuItem)oCMenu.Items.Add(sIdVal);
                    ToolStripDropDownMenu oMiDD;
                    oMiDD = (ToolStripDropDownMenu)oMi.DropDown;
                    oMiDD.ShowImageMargin = false;
                    oMiDD.Closing += new ToolStripDropDownClosingEventHandler(ToolStripDropDownClosing);
                    oMiDD.PreviewKeyDown += new PreviewKeyDownEventHandler(DropDownMenuPreviewKeyDown);
                }
                else
                {
                    // A reused item keeps its handlers from when it was created, so none are added
                    // again.
                    oMi = (ToolStripMenuItem)oCMenu.Items[iMi];
                    oMi.Text = sIdVal;
                }
                iMi++;
                // iMis counts the sub-items written for this instance. Those beyond it are left
                // over from an earlier, longer fill.
                iMis = 0;
                foreach (KeyValuePair<string, EState> item in oMClass.dcProperty)
                {
                    string sKey;

                    CWait.iCurrent++;
                    // Only properties whose state is exactly Show produce lines, but every
                    // property advances progress.
                    if (item.Value == EState.Show)
                    {
                        sKey = item.Key;
                        sPropVal = sPropertyValue(oMo, sKey);
                        if (sPropVal == null)
                        {
                            if (bHideNullVal)
                            {
                                continue;
                            }
                            sPropVal = oStgsExpert.sNullSign;
                        }
                        sPropVal = sPropVal.Replace("&", "&&");
                        sIdVal = sKey + ": " + sPropVal;
                        // A sub-item at this position is reused by changing its text; otherwise
                        // one is appended.
                        if (iMis >= oMi.DropDownItems.Count)
                        {
                            oMi.DropDownItems.Add(sIdVal);
                        }
                        else
                        {
                            oMi.DropDownItems[iMis].Text = sIdVal;
                        }
                        iMis++;
                    }
                }
                // Surplus sub-items are disposed from the end. For example, if 5 existed and 3
                // were written, items 4 and 3 go.
                iDDIs = oMi.DropDownItems.Count - 1;
                for (; iDDIs >= iMis; iDDIs--)
                {
                    MenuDisposeItems(oMi.DropDownItems[iDDIs]);
                }
            }
            // Top items past the last instance written are disposed from the end, which also drops
            // instances filtered out this time.
            for (int i = oCMenu.Items.Count - 1; i >= iMi; i--)
            {
                MenuDisposeItems(oCMenu.Items[i]);
            }
        }
        /// <summary>
        /// Turns one WMI property value into display text: integers get digit grouping, dates a
        /// fixed pattern, and arrays of strings or unsigned integers a ", "-joined list. Any other
        /// type uses ToString. The result is null when reading or formatting fails.
        /// </summary>
        static string sPropertyValue(ManagementObject oMo, string sProperty)
        {
            string sRet;

            sRet = null;
            try
            {
                object oOriginal;

                // An unknown property name makes the indexer throw, and the catch below turns that
                // into null.
                oOriginal = oMo[sProperty];
                if (oOriginal is Int16)
                {
                    // "#,0" groups digits with the current culture's separator and drops decimals,
                    // so 1234567 becomes "1,234,567" in an English culture.
                    sRet = ((Int16)oOriginal).ToString("#,0");
                }
                else
                if (oOriginal is Int32)
                {
                    sRet = ((Int32)oOriginal).ToString("#,0");
                }
                else
                if (oOriginal is Int64)
                {
                    sRet = ((Int64)oOriginal).ToString("#,0");
                }
                else
                if (oOriginal is UInt16)
                {
                    sRet = ((UInt16)oOriginal).ToString("#,0");
                }
                else
                if (oOriginal is UInt32)
                {
                    sRet = ((UInt32)oOriginal).ToString("#,0");
                }
                else
                if (oOriginal is UInt64)
                {
                    sRet = ((UInt64)oOriginal).ToString("#,0");
                }
                else
                if (oOriginal is DateTime)
                {
                    // The pattern includes the abbreviated day name and milliseconds, so the
                    // output depends on the current culture's day names.
                    sRet = ((DateTime)oOriginal).ToString("yyyy/MM/dd (ddd) HH:mm:ss.fff");
                }
                else
                if (oOriginal is string[])
                {
                    // Elements are joined as they are, so a two-element array {"a", "b"} gives "a,
                    // b".
                    sRet = string.Join(", ", (string[])oOriginal);
                }
                else
                if (oOriginal is UInt16[])
                {
                    UInt16[] oNum;
                    string[] asVal;

                    oNum = (UInt16[])oOriginal;
                    asVal = new string[oNum.Length];
                    for (int i = 0; i < oNum.Length; i++)
                    {
                        asVal[i] = oNum[i].ToString("#,0");
                    }
                    sRet = string.Join(", ", asVal);
                }
                else
                if (oOriginal is UInt32[])
                {
                    UInt32[] oNum;
                    string[] asVal;

                    oNum = (UInt32[])oOriginal;
                    asVal = new string[oNum.Length];
                    for (int i = 0; i < oNum.Length; i++)
                    {
                        asVal[i] = oNum[i].ToString("#,0");
                    }
                    sRet = string.Join(", ", asVal);
                }
                else
                if (oOriginal is UInt64[])
                {
                    UInt64[] oNum;
                    string[] asVal;

                    oNum = (UInt64[])oOriginal;
                    asVal = new string[oNum.Length];
                    for (int i = 0; i < oNum.Length; i++)
                    {
                        asVal[i] = oNum[i].ToString("#,0");
                    }
                    sRet = string.Join(", ", asVal);
                }
                else
                {
                    // A property that exists but holds null makes this call throw, so empty values
                    // come back as null and callers can apply their null handling.
                    sRet = oOriginal.ToString();
                }
            }
            catch { }
            // Every failure is swallowed, so callers see only null and cannot tell a missing
            // property from an empty value.
            return sRet;
        }
        /// <summary>
        /// Builds or rebuilds a submenu listing each interface whose state is Show. An item is
        /// enabled only when the interface meets the eEnabled requirement, and checked when it is
        /// enabled and its media state is 1. Each item's Tag carries the menu action, the interface
        /// GUID and its identifier text for the click handler.
        /// </summary>
        static void AddOndemandMenu(bool bFirst, string sText, EMenu eMenu, int iMenu, ENetState eEnabled)
        {
            ENetState eEnabledTmp;
            ENetState eMask;
            ToolStripMenuItem oMi;
            int i;

            // With forced execution every interface counts as matching, so all listed items are
            // enabled.
            eEnabledTmp = oStgsMain.bExecuteForce ? ENetState.Any : eEnabled;
            // When forced, the mask is Never rather than 1, so it is never 0.
            eMask = oStgsMain.bExecuteForce ? ENetState.Never : (ENetState)1;
            // bFirst appends a new top-level item and wires its click handler once. Later calls
            // reuse the item at iMenu and dispose its old entries from the end.
            if (bFirst)
            {
                oMi = (ToolStripMenuItem)oMenu.Items.Add(sText);
                oMi.DropDownItemClicked += new ToolStripItemClickedEventHandler(oMenuOndemandClicked);
            }
            else
            {
                oMi = (ToolStripMenuItem)oMenu.Items[iMenu];
                for (int iIndex = oMi.DropDownItems.Count - 1; 0 <= iIndex; iIndex--)
                {
                    MenuDisposeItems(oMi.DropDownItems[iIndex]);

                }
            }
            ToolStripDropDownMenu oMiDD;
            oMiDD = (ToolStripDropDownMenu)oMi.DropDown;
            oMiDD.ShowImageMargin = false;
            oMiDD.ShowCheckMargin = (int)eMask != 0 && eMask != ENetState.Never;
            // A rebuilt item already has the handler, so it is taken off before it is added.
            oMiDD.PreviewKeyDown -= DropDownMenuPreviewKeyDown;
            oMiDD.PreviewKeyDown += new PreviewKeyDownEventHandler(DropDownMenuPreviewKeyDown);
            i = 0;
            // Items follow the dictionary's enumeration order, and i counts only shown interfaces,
            // so suffixes and the enabled check below ignore hidden ones.
            foreach (KeyValuePair<string, CSettings.CInterface> kvpInterface in oStgsMain.dcInterface)
            {
                CSettings.CInterface oInfo;

                oInfo = kvpInterface.Value;
                if (oInfo.eState == EState.Show)
                {
                    bool bEnabled, bAccord;
                    string sGuid, sNetId;
                    ToolStripItem oItem;

                    bEnabled = oInfo.bEnabled;
                    sGuid = kvpInterface.Key;
                    sNetId = oInfo.sId;
                    // A missing identifier becomes an empty caption before escaping, so Replace
                    // never sees null.
                    if (sNetId == null)
                    {
                        sNetId = "";
                    }
                    switch (eEnabledTmp)
                    {
                        case ENetState.Any:
                            bAccord = true;
                            break;

                        case ENetState.Enabled:
                        case ENetState.Disabled:
                            // Enabled and Disabled test only the enabled flag, while Connected,
                            // Disconnected, Locked and Unlocked also require the interface to be
                            // enabled.
                            bAccord = eEnabledTmp == ENetState.Enabled ? bEnabled : !bEnabled;
                            break;

                        case ENetState.Connected:
                        case ENetState.Disconnected:
                            {
                                bool bConnected;

                                // Only media state 1 counts as connected, so any other value,
                                // including 0, counts as disconnected.
                                bConnected = oInfo.iMediaConnectState == 1;
                                bAccord = bEnabled && (eEnabledTmp == ENetState.Connected ? bConnected : !bConnected);
                            }
                            break;

                        case ENetState.Locked:
                        case ENetState.Unlocked:
                            {
                                bool bLocked;

                                bLocked = oInfo.bLocked;
                                bAccord = bEnabled && (eEnabledTmp == ENetState.Locked ? bLocked : !bLocked);
                            }
                            break;

                        default:
                            bAccord = false;
                            break;
                    }
                    // The caption is the escaped identifier plus the sSc suffix for the
                    // interface's position among the shown ones.
                    oItem = oMi.DropDownItems.Add(sNetId.Replace("&", "&&") + sSc(i));
                    oItem.Enabled = bAccord;
                    ((ToolStripMenuItem)oItem).Checked = oInfo.bEnabled && oInfo.iMediaConnectState == 1;
                    // The identifier stored in the Tag is unescaped, so the handler gets the plain
                    // text.
                    oItem.Tag = new object[] { eMenu, sGuid, sNetId };
                    i++;
                }
            }
            // With no shown interface the submenu would be empty, so its parent is disabled.
            oMi.Enabled = i > 0;
        }
        /// <summary>
        /// Runs one adapter command against the MSFT_NetAdapter instance with the given GUID. The
        /// command runs only if the eNetS condition holds and, when bAcknowledge is set, the user
        /// confirms. Returns false only when an error text was produced. A command skipped by its
        /// condition or by the user still returns true. An access-denied failure can be handed to
        /// bRunAs instead.
        /// </summary>
        static bool bExecuteCommand(ECommand eCmd, string sGuid, string sNetId, ENetState eNetS)
        {
            // During a Resume run, restart attempts and successful restarts are counted
            // separately, in iResumeRun and iResumeRestart.
            if (eCommand == ECommand.Resume && eCmd == ECommand.Restart)
            {
                iResumeRun++;
            }
            string sReturn = null;
            ENetState eNetResult = ENetState.Any;
            bool bNetOK = false;
            string sCommand = eCmd.ToString();
            ManagementObject oMo = null;
            bool bAnd = false;

            // ECommand.None and ENetState.Never skip everything, so nothing is queried, bNetOK
            // stays false, and the result is true.
            if (eCmd != ECommand.None && eNetS != ENetState.Never)
            {
                // The lookup re-queries the whole class, so the object reflects the adapter's
                // current state.
                oMo = oGetManagementObject(oCmcMna, sGuid);

                // The stored interface state is refreshed only when a condition has to be checked.
                // With ENetState.Any, bNetState returns true without reading it.
                if (eNetS != ENetState.Any) UpdateInterface(sGuid, oMo);
                // bAnd is always false here, so conditions are combined in OR mode and
                // logged with the "|" joiner.
                bNetOK = bNetState(sGuid, eNetS, out eNetResult, bAnd);
                if (bNetOK)
                {
                    if (oMo == null)
                    {
                        // A condition can pass while the instance is gone, for example with
                        // ENetState.Any, so the error text names the GUID that was not found.
                        sReturn = "対象の GUID が見つかりません。" + sGuid;
                    }
                    else
                    {
                        ManagementStatus eStat;

                        if (bAcknowledge)
                        {
                            string sMsg;

                            sMsg = "ネットワークを{0}します。\r\nGUID: {1}";
                            if (sNetId != null)
                            {
                                sMsg += "\r\n{2}: {3}";
                            }
                            // The message drops the first and last characters of the GUID, so it
                            // must be at least two characters long. The identifier line is added
                            // only for a non-null sNetId; string.Format ignores the unused
                            // arguments otherwise. Cancel sets bNetOK to false, which later logs
                            // the command as not run.
                            bNetOK = eShowMsg(string.Format(sMsg, sCommand, sGuid.Substring(1, sGuid.Length - 2), oStgsMain.sIdentifier, sNetId), MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk) == DialogResult.OK;
                        }
                        if (bNetOK)
                        {
                            // eStat lets the caller tell an access-denied failure apart from an
                            // error returned by the method.
                            ExecuteMethodMna(oMo, sCommand, sGuid, out eStat, out sReturn);
                            if (sReturn == null)
                            {
                                // A null error means the method returned 0.
                                if (eCommand == ECommand.Resume && eCmd == ECommand.Restart)
                                {
                                    iResumeRestart++;
                                }
                            }
                            else if (!bNotElevate && eStat == ManagementStatus.AccessDenied && !bAdministrator && eCommand != ECommand.Resume)
                            {
                                // This early return bypasses the shared disposal below, so the
                                // object is disposed here. Elevation is tried only when it is
                                // allowed, the process is not already elevated, and the call is
                                // not part of a Resume run.
                                oMo.Dispose();
                                return bRunAs(eCmd, sGuid);
                            }
                        }
                    }
                }
            }
            // The instance belongs to the collection refreshed by the lookup; it is released here
            // on every remaining path.
            if (oMo != null) oMo.Dispose();
            // Failures are reported only when bLogOrMsg is set. Successes, including commands
            // skipped by their condition or by the user, go to the log only when bLog is set.
            if (sReturn != null)
            {
                if (bLogOrMsg)
                {
                    LogAndShowMsg("ネットワークを" + saCommand[(int)eCmd] + "できません。\r\n" + sReturn);
                }
            }
            else
            {
                if (bLog)
                {
                    string sName;

                    sName = sGuid;
                    // For a known interface, the log's last line becomes a state summary followed
                    // by the GUID and, when present, the identifier. The media state name is
                    // appended only for indexes 1 to saMediaConnectState.Length - 1, so an
                    // out-of-range value is never used as an index.
                    if (oStgsMain.dcInterface.TryGetValue(sGuid, out CSettings.CInterface oInfo))
                    {
                        sName = string.Format(oInfo.sId == null
                            ? "Enabled: {0}, Locked: {1}, MediaConnectState: {2}{3}, DHCPServer: {4}\r\n{5}"
                            : "Enabled: {0}, Locked: {1}, MediaConnectState: {2}{3}, DHCPServer: {4}\r\n{5}\r\n{6}",
                            new object[] { oInfo.bEnabled, oInfo.bLocked, oInfo.iMediaConnectState, oInfo.iMediaConnectState > 0 && oInfo.iMediaConnectState < saMediaConnectState.Length ? " " + saMediaConnectState[oInfo.iMediaConnectState] : "", oInfo.sDHCPServer, sName, oInfo.sId });
                    }
                    // When the command did not run, the format leaves out the success field and
                    // shows only the command, condition, observed state and "実行しない".
                    WriteLog(string.Format(
                        bNetOK ? "{0}する, 条件:{1}, 状態:{2}, {3}, {4}\r\n{5}" : "{0}する, 条件:{1}, 状態:{2}, {3}\r\n{5}",
                        saCommand[(int)eCmd], sNetState(eNetS, bAnd), sNetState(eNetResult, null), bNetOK ? "実行" : "実行しない", sReturn == null ? "成功" : "失敗", sName
                    ));
                }
            }
            // A failed command is kept in the history too.
            if (eCommand == ECommand.Resume)
            {
                // The oldest entry is removed before adding, so the history never grows past
                // iLogItemsMax once it is at that size.
                if (loLog.Count >= oStgsMain.iLogItemsMax)
                {
                    loLog.RemoveAt(0);
                }
                // NoAction means the command was not run, because the condition or the
                // confirmation did not allow it.
                EResume eResume = bNetOK ? (sReturn == null ? EResume.Success : EResume.Fail) : EResume.NoAction;
                loLog.Add(new CResumeLog { dtDate = DateTime.Now, eNetResult = eNetResult, eResume = eResume });
            }
            // A skipped command also counts as success here; the resume history above keeps the
            // difference as NoAction.
            return sReturn == null;
        }

        static bool bNetState(string sGuid, ENetState eNetSt, out ENetState eNetResult, bool bAnd)
        {
            eNetResult = ENetState.Any;
            // Any and Never decide the result without looking up the interface, so only the other
            // masks require sGuid to be a key of dcInterface.
            if (eNetSt == ENetState.Any)
            {
                return true;
            }

            if (eNetSt == ENetState.Never)
            {
                return false;
            }

            CSettings.CInterface oInfo;

            oInfo = oStgsMain.dcInterface[sGuid];
            ConnectivityStates eCs = NetworkListManager.Connectivity;
            // Connectivity comes from the Windows network list for the whole machine, not for this
            // one adapter.
            bool bNet = (eCs & ConnectivityStates.IPv4Internet) == ConnectivityStates.IPv4Internet || (eCs & ConnectivityStates.IPv6Internet) == ConnectivityStates.IPv6Internet;

            // The order must match eaNetState, where index 2n holds the "on" bit and 2n+1 the
            // "off" bit for fact n.
            bool[] bValA = new bool[]
            {
            oInfo.bEnabled,
            oInfo.iMediaConnectState == 1,
            oInfo.bLocked,
            oInfo.sDHCPServer != "255.255.255.255",
            bNet
            };

            bool bANDorOR;

            bANDorOR = bAnd;
            // Example in OR mode: if the mask holds only eaNetState[2] (media on) and the media
            // state is 1, then bStatOn is true and bStatOff is false, so eNetResult gets
            // eaNetState[2] and the result becomes true.
            for (int i = 0; i < bValA.Length; i++)
            {
                bool bPropStat, bStatOn, bStatOff;
                ENetState eNetHigh, eNetLow;

                bPropStat = bValA[i];
                eNetHigh = eaNetState[i * 2];
                eNetLow = eaNetState[i * 2 + 1];
                bStatOn = (eNetSt & eNetHigh) != 0;
                bStatOff = (eNetSt & eNetLow) != 0;
                // A fact counts only when exactly one bit of its pair is set. Asking for both or
                // neither leaves it untested and out of eNetResult.
                if (bStatOn ^ bStatOff)
                {
                    eNetResult |= bPropStat ? eNetHigh : eNetLow;
                    if (bAnd)
                    {
                        if (bPropStat != bStatOn)
                        {
                            bANDorOR = false;
                        }
                    }
                    else
                    {
                        if (bPropStat == bStatOn)
                        {
                            bANDorOR = true;
                        }
                    }
                }
            }

            // With no tested fact the result stays at its start value: false in OR mode, true in
            // AND mode.
            return bANDorOR;
        }
        /// <summary>
        /// Turns a state mask into text for the log. Zero and Never get fixed texts; any other mask
        /// lists the saNetState name of each set bit in eaNetState order. A null bAnd joins the
        /// names with ",", true with "&amp;" and false with "|". For example, two set bits with
        /// bAnd false give "name1|name2".
        /// </summary>
        static string sNetState(ENetState e, bool? bAnd)
        {
            string sRet;

            // Zero is the value of ENetState.Any in the comparison, so an untested or
            // unconditional state logs as "なし".
            if (e == 0)
            {
                sRet = "なし";
            }
            else
            if (e == ENetState.Never)
            {
                sRet = "無条件に実行しない";
            }
            else
            {
                List<string> lsNetState = new List<string>();

                for (int i = 0; i < eaNetState.Length; i++)
                {
                    if ((e & eaNetState[i]) != 0)
                    {
                        lsNetState.Add(saNetState[i]);
                    }
                }
                // Every set bit is listed separately, so both bits of a pair appear when both are
                // set.
                sRet = string.Join(!bAnd.HasValue ? "," : bAnd.Value ? "&" : "|", lsNetState.ToArray());
            }
            return sRet;

        }

        /// <summary>
        /// Searches an already loaded collection without refreshing it and returns the first
        /// instance whose sId property equals sGuid exactly, using a case-sensitive comparison.
        /// </summary>
        static ManagementObject oGetManagementObject(ManagementObjectCollection oMoc, string sGuid, string sId)
        {
            foreach (ManagementObject oMo in oMoc)
            {
                if ((string)oMo[sId] == sGuid)
                {
                    return oMo;
                }
            }
            return null;
        }
        /// <summary>
        /// Re-queries every instance of the class, keeping the new collection and its timestamp on
        /// oCmc for later readers. Returns the first instance whose GUID property equals sGuid with
        /// a case-sensitive comparison, or null.
        /// </summary>
        static ManagementObject oGetManagementObject(CManagementClass oCmc, string sGuid)
        {
            if (oCmc.oMoc != null)
            {
                oCmc.oMoc.Dispose();
            }
            // The previous collection is disposed first, so objects taken from it must not be used
            // after this call.
            oCmc.oMoc = oCmc.oMc.GetInstances();
            oCmc.dtMoc = DateTime.Now;
            foreach (ManagementObject oMo in oCmc.oMoc)
            {
                if ((string)oMo[oCmc.sGuidProp] == sGuid)
                {
                    return oMo;
                }
            }
            return null;
        }
        /// <summary>
        /// Invokes a parameterless WMI method and reports the outcome. sError is null only when the
        /// call succeeds and its ReturnValue is 0. eStatus stays NoError when the method ran and
        /// returned a nonzero code. It takes the WMI error code of a ManagementException, and stays
        /// Unexpected for other exceptions.
        /// </summary>
        static void ExecuteMethodMna(ManagementObject oMo, string sMethod, string sGuid, out ManagementStatus eStatus, out string sError)
        {
            eStatus = ManagementStatus.Unexpected;

            try
            {
                ManagementBaseObject oRet;
                uint iError;
                string sOut;

                // The method runs synchronously, with null input parameters and options.
                oRet = oMo.InvokeMethod(sMethod, null, null);
                eStatus = ManagementStatus.NoError;
                // ReturnValue is read as uint. Any other type throws here and is reported through
                // the exception path with eStatus already set to NoError.
                iError = (uint)oRet["ReturnValue"];
                sOut = (string)oRet["CmdletOutput"];
                // A nonzero code becomes a message containing the number, for example 5 gives "戻値は
                // 5 でした。".
                sError = iError == 0 ? null : "戻値は " + iError + " でした。";
                if (iError != 0 && bLog)
                {
                    WriteLog(string.Format("MSFT_NetAdapter {0} メソッドの戻値が {1}, CmdletOutput は {2} でした。\r\n" + "GUID: {3}", sMethod, iError, sOut, sGuid));
                }
            }
            catch (Exception ex)
            {
                // Only a ManagementException carries a ManagementStatus, which lets
                // bExecuteCommand detect AccessDenied.
                if (ex is ManagementException)
                {
                    eStatus = ((ManagementException)ex).ErrorCode;
                }
                sError = ex.Source.ToString() + ": " + ex.Message;
                if (bLog)
                {
                    WriteLog(sMethod + " メソッドで例外検出。\r\nGUID: " + sGuid + "\r\n" + sError);
                }
            }
        }

        /// <summary>
        /// Ensures the settings objects exist with their defaults, sets up the WMI class wrappers,
        /// and in expert mode merges each class's properties into its settings table. It reloads
        /// the interface list when running on demand or when a command has no target GUID. It
        /// always returns true.
        /// </summary>
        static bool InitAndFillSettings()
        {
            if (oStgsMain == null)
            {
                // Defaults apply only when no main settings exist, so values loaded earlier are
                // kept.
                oStgsMain = new CSettings.CMain
                {
                    sOriginalVersion = sMyVersion,
                    sIdentifier = "InterfaceDescription",
                    bShiftClickUpdate = true,
                    bMakeMenuAtTime = true,
                    bMenuTitleTooltip = true,
                    oMenuTitleForeColor = Color.FromKnownColor(KnownColor.ControlText),
                    oMenuTitleBackColor = Color.LightGray,
                    oWaitForeColor = Color.FromKnownColor(KnownColor.ControlText),
                    oWaitBackColor = Color.FromKnownColor(KnownColor.Control),
                    iWaitUpdateInterval = 1000,
                    bSysResumeLog = true,
                    sAdministrator = "管理者",
                    iIdSamplesMax = 3,
                    bMenuItemDispose = true,
                    dScrollWheelFactor = 0.2,

                };
            }
            // The device-ID property name is set on every call, replacing any stored value.
            oStgsMain.sIfDevIdProp = "PNPDeviceID";
            // A missing or non-positive history size falls back to 20, so the loLog cap in
            // bExecuteCommand stays positive.
            if (oStgsMain.iLogItemsMax <= 0)
            {
                oStgsMain.iLogItemsMax = 20;
            }
            // The copy-format defaults are filled separately, so main settings that lack this part
            // still get one.
            if (oStgsMain.oMenuCopy == null)
            {
                oStgsMain.oMenuCopy = new CSettings.CMenuCopy
                {
                    sDepthLevel = "R\t",
                    cDepthDelimiter = '❖',
                    saCheckState = new string[] { "[ ]", "[i]", "[c]" },
                    sSeparator = "----------",
                    sTooltip = "ツールチップ: ",
                    sDisabled = "[d]"
                };
            }
            if (oStgsMain.dcInterface == null)
            {
                oStgsMain.dcInterface = new Dictionary<string, CSettings.CInterface>();
            }
            // Expert settings are created only in expert mode, and their network-only and
            // hide-null options default to true.
            if (bExpert && oStgsExpert == null)
            {
                oStgsExpert = new CSettings.CExpert
                {
                    sOriginalVersion = sMyVersion,
                    bCmdNetOnly = true,
                    sNullSign = saNullSign[0],
                    bHideNullValue = true,
                    bHideNullId = true,
                };
            }

            // Each wrapper names a WMI namespace and class. MSFT_NetAdapter and CIM_NetworkPort
            // come from root\StandardCimv2, the Win32 and CIM_LogicalDevice classes from
            // root\CIMV2.
            oCmcMna = new CManagementClass(@"\\.\root\StandardCimv2", "MSFT_NetAdapter", "InterfaceGuid", null,
                new string[] { "OtherPortType", "PortType", "RequestedSpeed", "UsageRestriction" });
            oCmcWna = new CManagementClass(@"\\.\root\CIMV2", "Win32_NetworkAdapter", "GUID", "PNPDeviceID", null);
            oCmcWnac = new CManagementClass(@"\\.\root\CIMV2", "Win32_NetworkAdapterConfiguration", "SettingID", null, null);
            oCmcCld = new CManagementClass(@"\\.\root\CIMV2", "CIM_LogicalDevice", null, "PNPDeviceID",
                new string[] { "AdditionalAvailability", "CommunicationStatus", "DetailedStatus", "HealthState", "OperationalStatus", "PrimaryStatus", "StatusDescriptions" });
            if (bExpert)
            {
                oCmcWnc = new CManagementClass(@"\\.\root\CIMV2", "Win32_NetworkConnection", null, null, null);
                oCmcCnp = new CManagementClass(@"\\.\root\StandardCimv2", "CIM_NetworkPort", "DeviceID", null, null);
                InitExpertProp(ref oStgsExpert.oMClassMna, oCmcMna, "InterfaceDescription", true);
                InitExpertProp(ref oStgsExpert.oMClassWna, oCmcWna, "Name", true);
                InitExpertProp(ref oStgsExpert.oMClassWnac, oCmcWnac, "Description", true);
                InitExpertProp(ref oStgsExpert.oMClassWnc, oCmcWnc, "Name", true);
                InitExpertProp(ref oStgsExpert.oMClassCld, oCmcCld, "Name", true);
                InitExpertProp(ref oStgsExpert.oMClassCnp, oCmcCnp, "Name", false);
                oaCMClass = new CSettings.CMClass[] { oStgsExpert.oMClassMna, oStgsExpert.oMClassWna, oStgsExpert.oMClassWnac, oStgsExpert.oMClassWnc, oStgsExpert.oMClassCld, oStgsExpert.oMClassCnp };
            }
            // This array lists six wrappers in a different order from oaCMClass; the two created
            // only in expert mode are included as well.
            oaCmc = new CManagementClass[] { oCmcMna, oCmcWna, oCmcWnac, oCmcCnp, oCmcCld, oCmcWnc };
            // Without a given interface GUID, a command needs the current interface list to pick
            // its targets, and on-demand mode needs it to build its menus.
            if (bOnDemand || eCommand != ECommand.None && sIfGuid == null)
            {
                UpdateInterface();
            }
            return true;
        }

        /// <summary>
        /// Creates, when missing, the settings entry for one WMI class and merges the class's
        /// property names into its dcProperty table. Names in the wrapper's write-only list get the
        /// WriteOnly flag. Finally the wrapper is attached to the entry.
        /// </summary>
        static void InitExpertProp(ref CSettings.CMClass oMClass, CManagementClass oCMC, string sIdentifier, bool bShowDefault)
        {
            // A missing wrapper leaves oMClass untouched, including its oCmc link.
            if (oCMC == null)
            {
                return;
            }

            int i;
            EState eState;
            string sName;
            ManagementClass oMc;
            string[] asWriteOnly;

            oMc = oCMC.oMc;
            asWriteOnly = oCMC.saWriteOnlyProp;
            if (oMClass == null)
            {
                // A class that could not be opened gets state 0. Otherwise bShowDefault chooses
                // between shown (Show with Block1) and merely present (Exist).
                eState = oMc == null ? 0 : (bShowDefault ? EState.Show | EState.Block1 : EState.Exist);
                oMClass = new CSettings.CMClass { eState = eState };
                oMClass.sIdentifier = sIdentifier;
            }
            if (oMc != null)
            {
                Dictionary<string, EState> dcProp;
                PropertyDataCollection oProDC;

                dcProp = oMClass.dcProperty;
                // The first merge creates the table with every property as Show. Later merges keep
                // the stored states so user choices survive.
                if (dcProp == null)
                {
                    dcProp = new Dictionary<string, EState>();
                    oMClass.dcProperty = dcProp;
                    oProDC = oMc.Properties;
                    foreach (PropertyData oPro in oProDC)
                    {
                        sName = oPro.Name;
                        eState = EState.Show;
                        if (asWriteOnly != null)
                        {
                            for (i = 0; i < asWriteOnly.Length; i++)
                            {
                                if (sName == asWriteOnly[i])
                                {
                                    eState |= EState.WriteOnly;
                                    break;
                                }
                            }
                        }
                        dcProp.Add(sName, eState);
                    }
                }
                else
                {
                    // The existing table is updated in place through the reference held by
                    // oMClass.
                    oProDC = oMc.Properties;
                    foreach (PropertyData oPro in oProDC)
                    {
                        sName = oPro.Name;
                        if (dcProp.ContainsKey(sName))
                        {
                            // Properties already known get the Exist flag added; their other flags
                            // stay as stored.
                            dcProp[sName] |= EState.Exist;
                        }
                        else
                        {
                            eState = EState.Show;
                            if (asWriteOnly != null)
                            {
                                for (i = 0; i < asWriteOnly.Length; i++)
                                {
                                    if (sName == asWriteOnly[i])
                                    {
                                        eState |= EState.WriteOnly;
                                        break;
                                    }
                                }
                            }
                            // New properties are added with the same default state as on the first
                            // merge.
                            dcProp.Add(sName, eState);
                        }
                    }
                }
            }
            // The wrapper is attached even when its class could not be opened, so callers that
            // need instances should check its oMc first.
            oMClass.oCmc = oCMC;
        }

    }
}
