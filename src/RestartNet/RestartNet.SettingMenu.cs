/*
 * Builds the settings context menu in oMenu on the first call and reuses it on later calls. The
 * first call, made while oaMenuSetting is still null, creates the items and sets their check marks
 * from oStgsMain and oStgsExpert. Selectable entries get a Tag array that starts with an EMenu
 * kind, followed by the value. The finished items are saved into oaMenuSetting. Each later call
 * clears oMenu and puts the saved items back. Depending on eMenuUpdate, it then refills only the
 * WMI sample values under the identifier submenus, which it finds by counted positions.
 * CWait.iCurrent is advanced as items are made, and eMenuUpdate is set back to None at the end.
 */
namespace RestartNet {
  using System;
  using System.Collections.Generic;
  using System.IO.Compression;
  using System.Linq;
  using System.Security.Principal;
  using System.Windows.Forms;
  using Microsoft.Win32;
  using System.Management;

  internal static partial class RestartNet {
    /// <summary>
    /// Expects oMenu and oCmcMna.oMc to be set before the first call. Position lookups on later
    /// calls depend on the item order built here, so adding, removing or reordering top-level items
    /// means adjusting the iCount arithmetic below.
    /// </summary>
    static private void MenuOndemandSetting() {
      int iSamplesMax;
      int iLength;
      int iGet;
      int iNetCounter;
      int iMenuCounter;
      int iIndex;
      int iSample;
      int iCount;
      string sPropValue;
      string sText;
      string sName;
      ToolStripMenuItem oToolStripMenuItem;
      ToolStripMenuItem oToolStripMenuItemParent;
      ToolStripMenuItem oToolStripMenuItemText;
      ToolStripDropDownMenu oToolStripDropDownMenu;
      bool bExcluded;
      bool bFound;
      bool bExceeded;
      ManagementObject oMo;
      // Property names in this list are skipped in both identifier lists. A null list means
      // nothing is excluded, because each comparison loop checks for null first.
      string[] saExcludeProperties = oCmcMna.saWriteOnlyProp;
      // A null snapshot is the only signal for a first build; once the snapshot is stored, every
      // later call takes the refresh path.
      bool bInitial = oaMenuSetting == null;

      // The snapshot holds references to the same item objects, so re-adding them after Clear
      // keeps check marks toggled by CheckOnClick and any Enabled changes made since the menu was
      // built.
      oMenu.Items.Clear();
      iCount = 0;
      oMenu.ShowCheckMargin = true;
      if (!bInitial) {
        oMenu.Items.AddRange(oaMenuSetting);
        // With no pending update request, the restored snapshot is the whole menu and nothing else
        // is rebuilt.
        if (eMenuUpdate == EMenuUpdate.None) return;
      }
      if (bInitial) {
        CWait.iCurrent += 3;
        // This title item sits at index 0. The command target item is at 1 and the identifier
        // parent is at 2, which the refresh path below relies on.
        oToolStripMenuItemParent = (ToolStripMenuItem)oMenu.Items.Add("設定" + sTitleTail);
        SetMenuTitle(oToolStripMenuItemParent, false);

        // コマンド対象ネットワーク
        oToolStripMenuItemParent = (ToolStripMenuItem)oMenu.Items.Add("コマンド対象ネットワーク(&M)");
        oToolStripMenuItemParent.MouseUp += oMenuItemMouseUp;
        // Tag arrays hold the EMenu kind first; this item has no value after it, and it reacts
        // through MouseUp rather than DropDownItemClicked.
        oToolStripMenuItemParent.Tag = new object[] { EMenu.CommandNet };

        // ネットワーク識別
        oToolStripMenuItemParent = (ToolStripMenuItem)oMenu.Items.Add("ネットワーク識別(&I)");
        oToolStripMenuItemParent.DropDownItemClicked += oMenuOndemandClicked;
        oToolStripDropDownMenu = (ToolStripDropDownMenu)oToolStripMenuItemParent.DropDown;
        oToolStripDropDownMenu.ShowImageMargin = false;
        oToolStripDropDownMenu.ShowCheckMargin = true;
        oToolStripDropDownMenu.Closing += ToolStripDropDownClosing;
        oToolStripDropDownMenu.PreviewKeyDown += DropDownMenuPreviewKeyDown;
      } else {
        // On refresh, iCount is still 0 here, so index 2 picks the identifier parent created in
        // the branch above on the first build.
        oToolStripMenuItemParent = (ToolStripMenuItem)oMenu.Items[iCount + 2];
      }
      // iCount now points past the title, command target and identifier items.
      iCount += 3;
      iSamplesMax = oStgsMain.iIdSamplesMax;
      // Identifier samples are rebuilt only on the first build or when Samples is requested. A
      // SampleExpertId request skips this block and touches only the expert list further down.
      if (bInitial || eMenuUpdate == EMenuUpdate.Samples) {
        iNetCounter = 0;
        // The instance collection is queried once and then reused. dtMoc records when the query
        // ran and is shown in the tooltip. When the limit is 0, no query runs.
        if (iSamplesMax > 0 && oCmcMna.oMoc == null) {
          oCmcMna.oMoc = oCmcMna.oMc.GetInstances();
          oCmcMna.dtMoc = DateTime.Now;
        }
        // bExceeded is cleared once before the property loop, not for each property. If any
        // property has more non-null values than the limit, the limit note is added from then on.
        bExceeded = false;
        // On refresh, iIndex walks the existing children by position. This matches only if
        // Properties and the exclusion list yield the same non-excluded names in the same order as
        // on the first build.
        iIndex = 0;
        foreach (PropertyData oPd in oCmcMna.oMc.Properties) {
          sText = oPd.Name;
          bExcluded = false;
          if (saExcludeProperties != null) {
            for (iGet = 0; iGet < saExcludeProperties.Length; iGet++) {
              if (sText == saExcludeProperties[iGet]) {bExcluded = true; break;}
            }
          }
          if (!bExcluded) {
            if (bInitial) {
              CWait.iCurrent++;
              oToolStripMenuItem = (ToolStripMenuItem)oToolStripMenuItemParent.DropDownItems.Add(sText + sSc(iNetCounter++));
              // Only the property whose name equals the saved identifier gets the check mark. If
              // no name matches, none is checked.
              oToolStripMenuItem.Checked = sText == oStgsMain.sIdentifier;
              oToolStripMenuItem.Tag = new object[] { EMenu.NetId, sText};
            } else {
              oToolStripMenuItem = (ToolStripMenuItem)oToolStripMenuItemParent.DropDownItems[iIndex++];
              // Old sample entries are removed from the last index down, so indices still to be
              // visited stay valid if disposing an item takes it out of the collection.
              iLength = oToolStripMenuItem.DropDownItems.Count - 1;
              for (iGet = iLength; iGet >= 0; iGet--) {
                MenuDisposeItems(oToolStripMenuItem.DropDownItems[iGet]);
              }
            }
            oToolStripDropDownMenu = (ToolStripDropDownMenu)oToolStripMenuItem.DropDown;
            oToolStripDropDownMenu.ShowImageMargin = false;
            // A reused item already has the handler, so it is taken off before it is added.
            oToolStripDropDownMenu.PreviewKeyDown -= DropDownMenuPreviewKeyDown;
            oToolStripDropDownMenu.PreviewKeyDown += DropDownMenuPreviewKeyDown;
            // Id プロパティ値のサンプル
            if (iSamplesMax > 0) {
              iLength = 0;
              // Null values are skipped and do not count toward the limit. Example with a limit of
              // 2 and values null, "A", "B", "C": "A" and "B" are added, and reaching "C" sets
              // bExceeded and stops the loop.
              foreach(ManagementBaseObject oMbo2 in oCmcMna.oMoc) {
                oMo = (ManagementObject)oMbo2;
                sPropValue = sPropertyValue(oMo, sText);
                if (sPropValue != null) {
                  if (iLength >= iSamplesMax) {bExceeded = true; break;}
                  CWait.iCurrent++;
                  // A single '&' in a ToolStrip label marks a mnemonic, so it is doubled to show
                  // the value literally.
                  oToolStripMenuItem.DropDownItems.Add(sPropValue.Replace("&", "&&"));
                  iLength++;
                }
              }
            }
            // In the format, {0} is dtMoc shown as month/day, weekday and time, and {1} is the
            // limit, which appears only when the note is appended. The text is assigned to the
            // identifier parent for every property, so the last property's result is the one that
            // stays.
            sText = ( iSamplesMax > 0 ?
              "参考用の値について：\r\n{0:M/d (ddd) HH:mm} に取得した値です。\r\n値が null の場合は非表示です。" :
              "参考用の値は非表示に設定されています。"
            );
            if (bExceeded) {sText += "\r\n表示数は最大 {1} に制限されています。";}
            oToolStripMenuItemParent.ToolTipText = string.Format(sText, oCmcMna.dtMoc, iSamplesMax);
          }
        }
      }
      if (bInitial) {
        CWait.iCurrent++;
        // 識別に表示する値
        oToolStripMenuItemParent = (ToolStripMenuItem)oMenu.Items.Add("識別設定の参考値最大数(&G)");
        oToolStripMenuItemParent.DropDownItemClicked += oMenuOndemandClicked;
        oToolStripDropDownMenu = (ToolStripDropDownMenu)oToolStripMenuItemParent.DropDown;
        oToolStripDropDownMenu.ShowImageMargin = false;
        oToolStripDropDownMenu.ShowCheckMargin = true;
        oToolStripDropDownMenu.Closing += ToolStripDropDownClosing;
        oToolStripDropDownMenu.PreviewKeyDown += DropDownMenuPreviewKeyDown;
        // The choices are in ascending order so the loop can slot a saved value that is not in the
        // list into its sorted place.
        int[] iaSample = new int[] {0, 1, 2, 3, 4, 5, 10, 20, 50, 999};
        bFound = false;
        // A negative saved maximum is treated as 0, so the 表示しない entry gets the check mark.
        iSamplesMax = (oStgsMain.iIdSamplesMax < 0 ? 0 : oStgsMain.iIdSamplesMax);
        iCount = 0;
        for (iIndex = 0; iIndex < iaSample.Length; iIndex++) {
          CWait.iCurrent++;
          iSample = iaSample[iIndex];
          // The saved value is inserted just before the first larger choice. Example with 7: 0 to
          // 5 are added, then "7" is added checked, then 10, 20, 50 and 999 follow.
          if (!bFound && iSamplesMax < iSample) {
            oToolStripMenuItem = (ToolStripMenuItem)oToolStripMenuItemParent.DropDownItems.Add(iSamplesMax.ToString("#,0") + sSc(iCount++));
            oToolStripMenuItem.Checked = true;
            bFound = true;
            oToolStripMenuItem.Tag = new object[] { EMenu.SamplesMax, iSamplesMax };
          }
          // Only the 0 choice gets the text label. A sample of 5 shows as "5", and each entry's
          // Tag carries the number itself.
          sName = (iSample <= 0 ? "表示しない" : iSample.ToString());
          oToolStripMenuItem = (ToolStripMenuItem)oToolStripMenuItemParent.DropDownItems.Add(sName + sSc(iCount++));
          if (iSample == iSamplesMax) {
            oToolStripMenuItem.Checked = true;
            bFound = true;
          }
          oToolStripMenuItem.Tag = new object[] { EMenu.SamplesMax, iSample };
        }
        // This handles a saved value larger than every choice. Example with 1500: no choice is
        // larger, so "1,500" is appended checked at the end.
        if (!bFound) {
          oToolStripMenuItem = (ToolStripMenuItem)oToolStripMenuItemParent.DropDownItems.Add(iSamplesMax.ToString("#,0") + sSc(iCount++));
          oToolStripMenuItem.Checked = true;
          oToolStripMenuItem.Tag = new object[] { EMenu.SamplesMax, iSamplesMax };
        }
        // Items collected in loMenuExtend are hidden when the menu is snapshotted if bExtendMenu
        // is off.
        loMenuExtend.Add(oToolStripMenuItemParent);

        CWait.iCurrent += 6;
        // 状態によらずに実行
        oToolStripMenuItem = (ToolStripMenuItem)oMenu.Items.Add("状態に関わらず実行(&F)");
        // These plain toggles carry no Tag. CheckOnClick flips their mark, and the new state stays
        // on the item.
        oToolStripMenuItem.Checked = oStgsMain.bExecuteForce;
        oToolStripMenuItem.CheckOnClick = true;

        // ネットワーク情報を都度更新
        oToolStripMenuItem = (ToolStripMenuItem)oMenu.Items.Add("ネットワーク情報を都度更新(&S)");
        oToolStripMenuItem.Checked = oStgsMain.bUpdateEachTime;
        oToolStripMenuItem.CheckOnClick = true;
        oToolStripMenuItem = (ToolStripMenuItem)oMenu.Items.Add("指定位置に表示(&K)");
        oToolStripMenuItem.Checked = oStgsMain.bDesignatedLocation;
        oToolStripMenuItem.CheckOnClick = true;
        loMenuExtend.Add(oToolStripMenuItem);
        oToolStripMenuItem = (ToolStripMenuItem)oMenu.Items.Add("メニューは必要時に作成(&A)");
        oToolStripMenuItem.Checked = oStgsMain.bMakeMenuAtTime;
        oToolStripMenuItem.CheckOnClick = true;
        loMenuExtend.Add(oToolStripMenuItem);
        // The event log item exists only when bLogSource is set, which is why iCount gains one
        // further down.
        if (bLogSource) {
          // イベントログに復帰も表示
          CWait.iCurrent++;
          oToolStripMenuItem = (ToolStripMenuItem)oMenu.Items.Add("イベントログに復帰も表示(&R)");
          oToolStripMenuItem.Checked = oStgsMain.bSysResumeLog;
          oToolStripMenuItem.CheckOnClick = true;
          loMenuExtend.Add(oToolStripMenuItem);
        }
        oToolStripMenuItem = (ToolStripMenuItem)oMenu.Items.Add("シフトで通常メニュー(&L)");
        oToolStripMenuItem.Checked = oStgsMain.bShiftClickNormal;
        oToolStripMenuItem.CheckOnClick = true;
        oToolStripMenuItem.ToolTipText = "アイコンを右クリックした際、通常メニューと設定\r\nメニューのどちらを表示させるのかを指定します。\r\n左右クリックでどちらを表示するかも変わります。";
        CWait.iCurrent++;
        loMenuExtend.Add(oToolStripMenuItem);
        // 左右クリックの判定を切り替える。
        oToolStripMenuItem = (ToolStripMenuItem)oMenu.Items.Add("シフトで更新表示(&U)");
        oToolStripMenuItem.Checked = oStgsMain.bShiftClickUpdate;
        oToolStripMenuItem.CheckOnClick = true;
        oToolStripMenuItem.ToolTipText = "メニューをクリックして値を表示させる場合、更新表示か\r\n前回取得値表示のどちらにするのかを指定します。\r\n左右クリックでどちらを表示するかも変わります。";
        // The elevation item is created only for non-administrators, which is why iCount loses one
        // for administrators further down.
        if (!bAdministrator) {
          CWait.iCurrent++;
          oToolStripMenuItem = (ToolStripMenuItem)oMenu.Items.Add("必要な都度昇格(&Y)");
          oToolStripMenuItem.Checked = oStgsMain.bElevateEachTime;
          oToolStripMenuItem.CheckOnClick = true;
          loMenuExtend.Add(oToolStripMenuItem);
        }

        // The copy parent itself has no click handler. Each of its five submenus below registers
        // oMenuOndemandClicked on its own.
        oToolStripMenuItemParent = (ToolStripMenuItem)oMenu.Items.Add("コピー(&C)");
        oToolStripDropDownMenu = (ToolStripDropDownMenu)oToolStripMenuItemParent.DropDown;
        oToolStripDropDownMenu.ShowImageMargin = false;
        oToolStripDropDownMenu.PreviewKeyDown += DropDownMenuPreviewKeyDown;
        loMenuExtend.Add(oToolStripMenuItemParent);
        // The 19 added here match the 19 depth entries that AddCopyDepthItem creates below.
        CWait.iCurrent += 19;

        oToolStripMenuItem = (ToolStripMenuItem)oToolStripMenuItemParent.DropDownItems.Add("深さレベル(&L)");
        oToolStripMenuItem.DropDownItemClicked += oMenuOndemandClicked;
        oToolStripDropDownMenu = (ToolStripDropDownMenu)oToolStripMenuItem.DropDown;
        oToolStripDropDownMenu.ShowImageMargin = false;
        oToolStripDropDownMenu.ShowCheckMargin = true;
        oToolStripDropDownMenu.Closing += ToolStripDropDownClosing;
        oToolStripDropDownMenu.PreviewKeyDown += DropDownMenuPreviewKeyDown;
        // iIndex is passed as a running index from 0 to 18 across the depth entries.
        iIndex = 0;
        AddCopyDepthItem(oToolStripMenuItem, "タブ", "R\t", iIndex++);
        foreach (int iDepth in new int[] {1, 2, 4, 8}) {
          AddCopyDepthItem(oToolStripMenuItem, "スペース x " + iDepth.ToString(), "R" + new string(' ', iDepth), iIndex++);
        }
        AddCopyDepthItem(oToolStripMenuItem, "数値 ", "N{0:#,0} ", iIndex++);
        AddCopyDepthItem(oToolStripMenuItem, "数値: ", "N{0:#,0}: ", iIndex++);
        AddCopyDepthItem(oToolStripMenuItem, "[数値]", @"N[{0:c#,0}]", iIndex++);
        AddCopyDepthItem(oToolStripMenuItem, "d数値 ", "Nd{0:#,0} ", iIndex++);
        AddCopyDepthItem(oToolStripMenuItem, "d数値: ", "Nd{0:#,0}: ", iIndex++);
        AddCopyDepthItem(oToolStripMenuItem, "[d数値]", @"N[d{0:c#,0}]", iIndex++);
        AddCopyDepthItem(oToolStripMenuItem, "depth 数値 ", "Ndepth {0:#,0} ", iIndex++);
        AddCopyDepthItem(oToolStripMenuItem, "depth 数値: ", "Ndepth {0:#,0}: ", iIndex++);
        AddCopyDepthItem(oToolStripMenuItem, "[depth 数値]", @"N[depth {0:c#,0}]", iIndex++);
        AddCopyDepthItem(oToolStripMenuItem, "タブと数値 ", "C\t❖{0:#,0} ", iIndex++);
        AddCopyDepthItem(oToolStripMenuItem, "タブと[数値]", "C\t❖[{0:#,0}]", iIndex++);
        AddCopyDepthItem(oToolStripMenuItem, "スペース x 2 と数値 ", "C  ❖{0:#,0} ", iIndex++);
        AddCopyDepthItem(oToolStripMenuItem, "スペース x 4 と数値 ", "C    ❖{0:#,0} ", iIndex++);
        // The last depth entry passes a null format, paired with the （コピーしない） label.
        AddCopyDepthItem(oToolStripMenuItem, "（コピーしない）", null, iIndex++);

        oToolStripMenuItemText = (ToolStripMenuItem)oToolStripMenuItemParent.DropDownItems.Add("無効時(&D)");
        oToolStripMenuItemText.DropDownItemClicked += oMenuOndemandClicked;
        oToolStripDropDownMenu = (ToolStripDropDownMenu)oToolStripMenuItemText.DropDown;
        oToolStripDropDownMenu.ShowImageMargin = false;
        oToolStripDropDownMenu.ShowCheckMargin = true;
        oToolStripDropDownMenu.Closing += ToolStripDropDownClosing;
        oToolStripDropDownMenu.PreviewKeyDown += DropDownMenuPreviewKeyDown;
        // The null entry at the end is shown as （コピーしない）. Because string equality treats two nulls
        // as equal, a null sDisabled setting checks that entry.
        string[] saText = new string[] {
          "d: ",
          "D: ",
          "ｘ: ",
          "diasbled: ",
          "Disabled: ",
          "[d]",
          "[D]",
          "ｘ",
          "[disabled]",
          "[Disabled]",
          "disabled ",
          "無効 ",
          "無効: ",
          "［無効］",
          null
        };
        iCount = 0;
        bFound = false;
        for (iIndex = 0; iIndex < saText.Length; iIndex++) {
          CWait.iCurrent++;
          sText = saText[iIndex];
          sName = (sText ?? "（コピーしない）");
          oToolStripMenuItem = (ToolStripMenuItem)oToolStripMenuItemText.DropDownItems.Add(sName + sSc(iCount++));
          if (sText == oStgsMain.oMenuCopy.sDisabled) {
            oToolStripMenuItem.Checked = true;
            bFound = true;
          }
          oToolStripMenuItem.Tag = new object[] { EMenu.CopyDisable, sText };
        }
        // A saved text that matches none of the choices is appended as an extra checked entry, so
        // the current setting stays visible and selectable.
        if (!bFound) {
          sText = oStgsMain.oMenuCopy.sDisabled;
          sName = (sText ?? "（コピーしない）");
          oToolStripMenuItem = (ToolStripMenuItem)oToolStripMenuItemText.DropDownItems.Add(sName + sSc(iCount++));
          oToolStripMenuItem.Checked = true;
          oToolStripMenuItem.Tag = new object[] { EMenu.CopyDisable, sText };
        }

        CWait.iCurrent++;
        oToolStripMenuItemText = (ToolStripMenuItem)oToolStripMenuItemParent.DropDownItems.Add("チェック状態(&C)");
        oToolStripMenuItemText.DropDownItemClicked += oMenuOndemandClicked;
        oToolStripDropDownMenu = (ToolStripDropDownMenu)oToolStripMenuItemText.DropDown;
        oToolStripDropDownMenu.ShowImageMargin = false;
        oToolStripDropDownMenu.ShowCheckMargin = true;
        oToolStripDropDownMenu.Closing += ToolStripDropDownClosing;
        oToolStripDropDownMenu.PreviewKeyDown += DropDownMenuPreviewKeyDown;
        // The 48 strings are read as 16 groups of three, one string for each slot of saCheckState.
        // The final all-null group stands for no copy.
        saText = new string[] {
          "  ",
          "i ",
          "c ",

          "U ",
          "I ",
          "C ",

          "[ ]",
          "[i]",
          "[c]",

          "[U]",
          "[I]",
          "[C]",

          "u: ",
          "i: ",
          "c: ",

          "U: ",
          "I: ",
          "C: ",

          "Unckecked: ",
          "Indeterminate: ",
          "Checked: ",

          "[unckecked]",
          "[indeterminate]",
          "[checked]",

          "  ",
          "o ",
          "x ",

          @"　　",
          "・ ",
          "✔ ",

          "無 ",
          "不 ",
          "有 ",

          "［無］",
          "［不］",
          "［有］",

          "なし ",
          "不定 ",
          "あり ",

          "［なし］",
          "［不定］",
          "［あり］",

          null,
          null,
          null
        };
        iCount = 0;
        iLength = 0;
        bFound = false;
        // bExcluded is reused here to mean that all three slots match the saved triple. Example: a
        // saved {"[ ]", "[i]", "[c]"} fails on the first slot for groups 0 and 1 and matches group
        // 2, which starts at iLength 6.
        for (iIndex = 0; iIndex < saText.Length / 3; iIndex++) {
          CWait.iCurrent++;
          bExcluded = true;
          for (iGet = 0; iGet < 3; iGet++) {
            if (oStgsMain.oMenuCopy.saCheckState[iGet] != saText[iLength + iGet]) {
              bExcluded = false; break;
            }
          }
          // The label joins the three strings with ", ", so group 2 reads "[ ], [i], [c]". Only
          // the all-null group is labelled （コピーしない）.
          sName = (saText[iLength] == null && saText[iLength + 1] == null && saText[iLength + 2] == null ? "（コピーしない）" : saText[iLength] + ", " + saText[iLength + 1] + ", " + saText[iLength + 2]);
          sName += sSc(iCount++);
          oToolStripMenuItem = (ToolStripMenuItem)oToolStripMenuItemText.DropDownItems.Add(sName);
          if (bExcluded) {
            oToolStripMenuItem.Checked = true;
            bFound = true;
          }
          // The Tag carries all three strings of the group after the EMenu kind.
          oToolStripMenuItem.Tag = new object[] { EMenu.CopyCheck, saText[iLength], saText[iLength + 1], saText[iLength + 2] };
          // iLength is the start of the current group in saText and advances by three with each
          // group.
          iLength += 3;
        }
        if (!bFound) {
          CWait.iCurrent++;
          // The fallback reads the saved array itself and assumes it has at least three elements.
          saText = oStgsMain.oMenuCopy.saCheckState;
          iLength = 0;
          sName = (saText[iLength] == null && saText[iLength + 1] == null && saText[iLength + 2] == null ? "（コピーしない）" : saText[iLength] + ", " + saText[iLength + 1] + ", " + saText[iLength + 2]);
          sName += sSc(iCount++);
          oToolStripMenuItem = (ToolStripMenuItem)oToolStripMenuItemText.DropDownItems.Add(sName);
          oToolStripMenuItem.Checked = true;
          oToolStripMenuItem.Tag = new object[] { EMenu.CopyCheck, saText[iLength], saText[iLength + 1], saText[iLength + 2] };
        }

        CWait.iCurrent++;
        oToolStripMenuItemText = (ToolStripMenuItem)oToolStripMenuItemParent.DropDownItems.Add("セパレータ(&S)");
        oToolStripMenuItemText.DropDownItemClicked += oMenuOndemandClicked;
        oToolStripDropDownMenu = (ToolStripDropDownMenu)oToolStripMenuItemText.DropDown;
        oToolStripDropDownMenu.ShowImageMargin = false;
        oToolStripDropDownMenu.ShowCheckMargin = true;
        oToolStripDropDownMenu.Closing += ToolStripDropDownClosing;
        oToolStripDropDownMenu.PreviewKeyDown += DropDownMenuPreviewKeyDown;
        saText = new string[] {
          "---",
          "----------",
          "--------------------",
          "----------------------------------------",
          "─────",
          "──────────",
          "────────────────────",
          "--- separator",
          "--- Separator",
          "--- セパレータ",
          "--- 区切",
          "[separator]",
          "[Separator]",
          "［セパレータ］",
          "［区切］",
          @"　　　　　　　　",
          null
        };
        // Each separator choice is checked only when it equals the saved sSeparator.
        iCount = 0;
        for (iIndex = 0; iIndex < saText.Length; iIndex++) {
          CWait.iCurrent++;
          sText = saText[iIndex];
          sName = (sText ?? "（コピーしない）");
          oToolStripMenuItem = (ToolStripMenuItem)oToolStripMenuItemText.DropDownItems.Add(sName + sSc(iCount++));
          oToolStripMenuItem.Checked = sText == oStgsMain.oMenuCopy.sSeparator;
          oToolStripMenuItem.Tag = new object[] { EMenu.CopySeparator, sText };
        }

        oToolStripMenuItemText = (ToolStripMenuItem)oToolStripMenuItemParent.DropDownItems.Add("ツールチップ(&T)");
        oToolStripMenuItemText.DropDownItemClicked += oMenuOndemandClicked;
        oToolStripDropDownMenu = (ToolStripDropDownMenu)oToolStripMenuItemText.DropDown;
        oToolStripDropDownMenu.ShowImageMargin = false;
        oToolStripDropDownMenu.ShowCheckMargin = true;
        oToolStripDropDownMenu.Closing += ToolStripDropDownClosing;
        oToolStripDropDownMenu.PreviewKeyDown += DropDownMenuPreviewKeyDown;
        saText = new string[] {
          "ツールチップ: ",
          "ToolTip: ",

          "§ ",
          "‡ ",
          "⁑ ",

          "［ツールチップ］",
          "[ToolTip]",

          "[§]",
          "[‡]",
          "[⁑]",

          @"　　　　　　　　　　",
          null
        };
        iCount = 0;
        bFound = false;
        for (iIndex = 0; iIndex < saText.Length; iIndex++) {
          CWait.iCurrent++;
          sText = saText[iIndex];
          sName = (sText ?? "（コピーしない）");
          oToolStripMenuItem = (ToolStripMenuItem)oToolStripMenuItemText.DropDownItems.Add(sName + sSc(iCount++));
          if (sText == oStgsMain.oMenuCopy.sTooltip) {
            oToolStripMenuItem.Checked = true;
            bFound = true;
          }
          oToolStripMenuItem.Tag = new object[] { EMenu.CopyTooltip, sText };
        }
        // As in the other lists, an unmatched saved tooltip text gets its own checked entry at the
        // end.
        if (!bFound) {
          CWait.iCurrent++;
          sText = oStgsMain.oMenuCopy.sTooltip;
          sName = (sText ?? "（コピーしない）");
          oToolStripMenuItem = (ToolStripMenuItem)oToolStripMenuItemText.DropDownItems.Add(sName + sSc(iCount++));
          oToolStripMenuItem.Checked = true;
          oToolStripMenuItem.Tag = new object[] { EMenu.CopyTooltip, sText };
        }

        CWait.iCurrent += 3;
        oToolStripMenuItemParent = (ToolStripMenuItem)oMenu.Items.Add("ホイールでのスクロール(&W)");
        oToolStripMenuItemParent.DropDownItemClicked += oMenuOndemandClicked;
        oToolStripDropDownMenu = (ToolStripDropDownMenu)oToolStripMenuItemParent.DropDown;
        oToolStripDropDownMenu.ShowImageMargin = false;
        oToolStripDropDownMenu.ShowCheckMargin = true;
        oToolStripDropDownMenu.Closing += ToolStripDropDownClosing;
        oToolStripDropDownMenu.PreviewKeyDown += DropDownMenuPreviewKeyDown;
        // oWheelReverse is kept in a field. The factor's sign encodes direction, so the item is
        // checked when the factor is negative and disabled when it is 0. Example: -0.5 gives a
        // checked, enabled reverse item and 0.5 selected under sensitivity.
        oWheelReverse = (ToolStripMenuItem)oToolStripMenuItemParent.DropDownItems.Add("逆方向(&R)");
        oWheelReverse.Enabled = oStgsMain.dScrollWheelFactor != 0;
        oWheelReverse.Checked = oStgsMain.dScrollWheelFactor < 0;
        oWheelReverse.CheckOnClick = true;
        oToolStripMenuItemText = (ToolStripMenuItem)oToolStripMenuItemParent.DropDownItems.Add("感度(&S)");
        oToolStripMenuItemText.DropDownItemClicked += oMenuOndemandClicked;
        oToolStripDropDownMenu = (ToolStripDropDownMenu)oToolStripMenuItemText.DropDown;
        oToolStripDropDownMenu.ShowImageMargin = false;
        oToolStripDropDownMenu.ShowCheckMargin = true;
        oToolStripDropDownMenu.Closing += ToolStripDropDownClosing;
        oToolStripDropDownMenu.PreviewKeyDown += DropDownMenuPreviewKeyDown;
        // Sensitivity is the absolute value of the factor, so the sign stays with the reverse
        // item.
        double dSensitivity = Math.Abs(oStgsMain.dScrollWheelFactor);
        double[] daSample = new double[] {0, 0.01, 0.02, 0.05, 0.1, 0.2, 0.5, 1, 2, 5};
        bFound = false;
        iCount = 0;
        for (iIndex = 0; iIndex < daSample.Length; iIndex++) {
          CWait.iCurrent++;
          double dSample = daSample[iIndex];
          // The saved sensitivity is matched by exact double equality. A value such as 0.3 matches
          // no choice and is inserted between 0.2 and 0.5.
          if (!bFound && dSensitivity < dSample) {
            // ToString uses the current culture, so the decimal separator depends on the system
            // settings.
            oToolStripMenuItem = (ToolStripMenuItem)oToolStripMenuItemText.DropDownItems.Add(dSensitivity.ToString() + sSc(iCount++));
            oToolStripMenuItem.Checked = true;
            bFound = true;
            oToolStripMenuItem.Tag = new object[] { EMenu.ScrollWheelFactor, dSensitivity };
          }
          // Only the 0 choice gets the text label; the others show their number.
          sName = (dSample == 0 ? "スクロールしない" : dSample.ToString());
          oToolStripMenuItem = (ToolStripMenuItem)oToolStripMenuItemText.DropDownItems.Add(sName + sSc(iCount++));
          if (dSample == dSensitivity) {
            oToolStripMenuItem.Checked = true;
            bFound = true;
          }
          oToolStripMenuItem.Tag = new object[] { EMenu.ScrollWheelFactor, dSample };
        }
        if (!bFound) {
          CWait.iCurrent++;
          oToolStripMenuItem = (ToolStripMenuItem)oToolStripMenuItemText.DropDownItems.Add(dSensitivity.ToString() + sSc(iCount++));
          oToolStripMenuItem.Checked = true;
          oToolStripMenuItem.Tag = new object[] { EMenu.ScrollWheelFactor, dSensitivity };
        }
        loMenuExtend.Add(oToolStripMenuItemParent);

        CWait.iCurrent += 3;
        oToolStripMenuItemParent = (ToolStripMenuItem)oMenu.Items.Add("処理の進捗表示(&P)");
        oToolStripMenuItemParent.DropDownItemClicked += oMenuOndemandClicked;
        oToolStripDropDownMenu = (ToolStripDropDownMenu)oToolStripMenuItemParent.DropDown;
        oToolStripDropDownMenu.ShowImageMargin = false;
        oToolStripDropDownMenu.ShowCheckMargin = true;
        oToolStripDropDownMenu.Closing += ToolStripDropDownClosing;
        oToolStripDropDownMenu.PreviewKeyDown += DropDownMenuPreviewKeyDown;
        loMenuExtend.Add(oToolStripMenuItemParent);
        oToolStripMenuItem = (ToolStripMenuItem)oToolStripMenuItemParent.DropDownItems.Add("表示しない(&N)");
        // The progress hide toggle also decides below whether the interval submenu starts enabled.
        oToolStripMenuItem.Checked = oStgsMain.bWaitHideProgress;
        oToolStripMenuItem.CheckOnClick = true;
        oToolStripMenuItemText = (ToolStripMenuItem)oToolStripMenuItemParent.DropDownItems.Add("更新間隔(&I)");
        // oProgressInterval is kept in a field so its Enabled state can be changed outside this
        // method.
        oProgressInterval = oToolStripMenuItemText;
        oProgressInterval.Enabled = !oStgsMain.bWaitHideProgress;
        oToolStripMenuItemText.DropDownItemClicked += oMenuOndemandClicked;
        oToolStripDropDownMenu = (ToolStripDropDownMenu)oToolStripMenuItemText.DropDown;
        oToolStripDropDownMenu.ShowImageMargin = false;
        oToolStripDropDownMenu.ShowCheckMargin = true;
        oToolStripDropDownMenu.Closing += ToolStripDropDownClosing;
        oToolStripDropDownMenu.PreviewKeyDown += DropDownMenuPreviewKeyDown;
        iaSample = new int[] {0, 100, 200, 500, 1000, 2000, 5000, 10000, 30000, 60000};
        iCount = 0;
        bFound = false;
        // A negative saved interval is treated as 0, which matches the 1 処理ごと choice.
        iSamplesMax = (oStgsMain.iWaitUpdateInterval < 0 ? 0 : oStgsMain.iWaitUpdateInterval);
        for (iIndex = 0; iIndex < iaSample.Length; iIndex++) {
          CWait.iCurrent++;
          iSample = iaSample[iIndex];
          if (!bFound && iSamplesMax < iSample) {
            // A value is shown in seconds only when it is at least 1000 and a whole multiple of
            // 1000. The trailing comma in "{0:#,0,}" divides by 1000, so 2000 becomes "2 秒" while
            // 1500 becomes "1,500 ミリ秒".
            sText = string.Format((iSamplesMax < 1000 || iSamplesMax % 1000 != 0 ? "{0:#,0} ミリ秒" : "{0:#,0,} 秒"), iSamplesMax);
            oToolStripMenuItem = (ToolStripMenuItem)oToolStripMenuItemText.DropDownItems.Add(sText + sSc(iCount++));
            oToolStripMenuItem.Checked = true;
            bFound = true;
            oToolStripMenuItem.Tag = new object[] { EMenu.WaitInterval, iSamplesMax };
          }
          // Choices of 1000 or more in this list are whole multiples of 1000, so the plain seconds
          // format fits them.
          sName = (iSample <= 0 ? "1 処理ごと" : string.Format(iSample < 1000 ? "{0:#,0} ミリ秒" : "{0:#,0,} 秒", iSample));
          oToolStripMenuItem = (ToolStripMenuItem)oToolStripMenuItemText.DropDownItems.Add(sName + sSc(iCount++));
          if (iSample == iSamplesMax) {
            oToolStripMenuItem.Checked = true;
            bFound = true;
          }
          oToolStripMenuItem.Tag = new object[] { EMenu.WaitInterval, iSample };
        }
        if (!bFound) {
          CWait.iCurrent++;
          sText = string.Format((iSamplesMax < 1000 || iSamplesMax % 1000 != 0 ? "{0:#,0} ミリ秒" : "{0:#,0,} 秒"), iSamplesMax);
          oToolStripMenuItem = (ToolStripMenuItem)oToolStripMenuItemText.DropDownItems.Add(sText + sSc(iCount++));
          oToolStripMenuItem.Checked = true;
          oToolStripMenuItem.Tag = new object[] { EMenu.WaitInterval, iSamplesMax };
        }

        CWait.iCurrent += 2;
        oToolStripMenuItem = (ToolStripMenuItem)oMenu.Items.Add("タイトルのツールチップ表示(&T)");
        oToolStripMenuItem.Checked = oStgsMain.bMenuTitleTooltip;
        oToolStripMenuItem.CheckOnClick = true;
        // This item's tooltip says the change takes effect after a restart.
        oToolStripMenuItem.ToolTipText = "変更は再起動後に反映。";
        loMenuExtend.Add(oToolStripMenuItem);
      }
      // This skips the fixed run of top-level items after the identifier entries, so iCount points
      // at the next section. The 12 include 必要な都度昇格, which an administrator does not get, so
      // an administrator counts one less; the event log item adds one more.
      iCount += 12;
      // On a first build iCount was reused above as a label counter. The position arithmetic from
      // here on is read only on refresh calls, where the first-build branches did not run.
      if (bLogSource) {iCount++;}
      if (bAdministrator) {iCount--;}
      // The expert section is built only when bExpert is set. Its separator and class list are
      // made on the first build only.
      if (bExpert) {
        if (bInitial) {
          CWait.iCurrent += 2;
          oMenu.Items.Add(new ToolStripSeparator());
          ToolStripMenuItem oToolStripMenuItemClass = (ToolStripMenuItem)oMenu.Items.Add("表示するクラスと項目(&Q)");

          ToolStripDropDownMenu oToolStripDropDownMenuClass = (ToolStripDropDownMenu)oToolStripMenuItemClass.DropDown;
          oToolStripDropDownMenuClass.ShowImageMargin = false;
          oToolStripDropDownMenuClass.PreviewKeyDown += DropDownMenuPreviewKeyDown;

          iCount = 0;
          foreach (CSettings.CMClass cmValue in oaCMClass) {
            // Only classes with the Exist flag set are listed; null entries are skipped.
            if (cmValue != null && (cmValue.eState & EState.Exist) != 0) {
              CWait.iCurrent++;
              // This counter is pre-incremented, so numbering starts at 1 here instead of 0.
              oToolStripMenuItem = (ToolStripMenuItem)oToolStripMenuItemClass.DropDownItems.Add(cmValue.oCmc.sName + sSc(++iCount));
              oToolStripMenuItem.MouseUp += oMenuItemMouseUp;
              // The class entries react through MouseUp. Their Tag carries the class object and
              // two flags after the kind.
              oToolStripMenuItem.Tag = new object[] { EMenu.ShowValue, cmValue, true, false };
            }
          }
        }
        // This skips the separator and the class list. For a non-administrator without the event
        // log item, refresh lands on index 3 + 12 + 2 = 17.
        iCount += 2;
        // A SampleExpertId request refreshes only this list and leaves the identifier samples
        // above untouched.
        if (bInitial || eMenuUpdate == EMenuUpdate.Samples || eMenuUpdate == EMenuUpdate.SampleExpertId) {
          if (bInitial) {
            oToolStripMenuItemParent = (ToolStripMenuItem)oMenu.Items.Add("値のネットワーク識別(&V)");
            oToolStripMenuItemParent.DropDownItemClicked += oMenuOndemandClicked;
            oToolStripDropDownMenu = (ToolStripDropDownMenu)oToolStripMenuItemParent.DropDown;
            oToolStripDropDownMenu.ShowImageMargin = false;
            oToolStripDropDownMenu.PreviewKeyDown += DropDownMenuPreviewKeyDown;
          } else {
            oToolStripMenuItemParent = (ToolStripMenuItem)oMenu.Items[iCount];
          }
          iMenuCounter = 0;
          // Expert samples use the same maximum as the main list, but only when
          // bShowSampleIdSetting is on; otherwise the limit is 0 and no values are listed.
          iSamplesMax = (oStgsExpert.bShowSampleIdSetting ? oStgsMain.iIdSamplesMax : 0);
          iIndex = 0;
          foreach (CSettings.CMClass cmValue in oaCMClass) {
            CWait.iCurrent++;
            // On refresh, iIndex advances only for existing classes. It matches the children built
            // earlier only while the same classes still have the Exist flag.
            if (cmValue != null && (cmValue.eState & EState.Exist) != 0) {
              if (bInitial) {
                oToolStripMenuItem = (ToolStripMenuItem)oToolStripMenuItemParent.DropDownItems.Add(cmValue.oCmc.sName);
                oToolStripMenuItem.DropDownItemClicked += oMenuOndemandClicked;
                oToolStripDropDownMenu = (ToolStripDropDownMenu)oToolStripMenuItem.DropDown;
                oToolStripDropDownMenu.ShowImageMargin = false;
                oToolStripDropDownMenu.ShowCheckMargin = true;
                oToolStripDropDownMenu.Closing += ToolStripDropDownClosing;
                oToolStripDropDownMenu.PreviewKeyDown += DropDownMenuPreviewKeyDown;
              } else {
                oToolStripMenuItem = (ToolStripMenuItem)oToolStripMenuItemParent.DropDownItems[iIndex++];
              }
              bExceeded = false;
              // iNetCounter restarts for each class because it indexes that class's own children
              // on refresh. iMenuCounter is not reset, so labels are numbered across all classes.
              iNetCounter = 0;
              foreach (KeyValuePair<string, EState> kvpItem in cmValue.dcProperty) {
                CWait.iCurrent++;
                sText = kvpItem.Key;
                bExcluded = false;
                if (saExcludeProperties != null) {
                  for (iGet = 0; iGet < saExcludeProperties.Length; iGet++) {
                    if (sText == saExcludeProperties[iGet]) {
                      bExcluded = true; break;
                    }
                  }
                }
                if (!bExcluded) {
                  if (bInitial) {
                    oToolStripMenuItemText = (ToolStripMenuItem)oToolStripMenuItem.DropDownItems.Add(sText + sSc(iMenuCounter++));
                    // The property equal to the class's own sIdentifier is checked, separate from
                    // the main identifier list.
                    oToolStripMenuItemText.Checked = sText == cmValue.sIdentifier;
                    oToolStripMenuItemText.Tag = new object[] { EMenu.SelectId, cmValue, sText };
                    oToolStripDropDownMenu = (ToolStripDropDownMenu)oToolStripMenuItemText.DropDown;
                    oToolStripDropDownMenu.ShowImageMargin = false;
                    oToolStripDropDownMenu.PreviewKeyDown += DropDownMenuPreviewKeyDown;
                  } else {
                    oToolStripMenuItemText = (ToolStripMenuItem)oToolStripMenuItem.DropDownItems[iNetCounter++];
                    iLength = oToolStripMenuItemText.DropDownItems.Count - 1;
                    for (iGet = iLength; iGet >= 0; iGet--) {
                      MenuDisposeItems(oToolStripMenuItemText.DropDownItems[iGet]);
                    }
                  }
                  if (iSamplesMax > 0) {
                    // Each class's instance collection is fetched the first time it is needed here
                    // and reused afterwards.
                    if (cmValue.oCmc.oMoc == null) {GetManagementObjectCollection(cmValue);}
                    iLength = 0;
                    foreach (ManagementObject oMoValue in cmValue.oCmc.oMoc) {
                      CWait.iCurrent++;
                      sText = sPropertyValue(oMoValue, kvpItem.Key);
                      if (sText != null) {
                        if (iLength >= iSamplesMax) {bExceeded = true; break;}
                        oToolStripMenuItemText.DropDownItems.Add(sText.Replace("&", "&&"));
                        iLength++;
                      }
                    }
                  }
                }
              }
              // The tooltip uses the same texts as the main list and is formatted with
              // oCmcMna.dtMoc and this list's limit.
              sText = ( iSamplesMax > 0 ?
                "参考用の値について：\r\n{0:M/d (ddd) HH:mm} に取得した値です。\r\n値が null の場合は非表示です。" :
                "参考用の値は非表示に設定されています。"
              );
              if (bExceeded) {sText += "\r\n表示数は最大 {1} に制限されています。";}
              oToolStripMenuItem.ToolTipText = string.Format(sText, oCmcMna.dtMoc, iSamplesMax);
            }
          }
        }
        // iCount now points at the sample display toggle, at index 18 in the earlier example.
        iCount++;
        if (bInitial) {
          CWait.iCurrent++;
          oToolStripMenuItem = (ToolStripMenuItem)oMenu.Items.Add("値の識別に参考値を表示(&J)");
          oToolStripMenuItem.Checked = oStgsExpert.bShowSampleIdSetting;
          oToolStripMenuItem.CheckOnClick = true;
          oToolStripMenuItem.ToolTipText = "有効にすると環境によっては設定\r\nメニュー作成に時間がかかります。";
          loMenuExtend.Add(oToolStripMenuItem);
        } else {
          // On refresh the toggle is read at that index, and iCount then moves to the next item.
          oToolStripMenuItem = (ToolStripMenuItem)oMenu.Items[iCount++];
        }
        // Enabled is set on both paths, so this toggle follows the current main sample maximum and
        // is greyed out while that maximum is 0.
        oToolStripMenuItem.Enabled = oStgsMain.iIdSamplesMax > 0;
        if (bInitial) {
          CWait.iCurrent += 4;
          oToolStripMenuItem = (ToolStripMenuItem)oMenu.Items.Add("ネットワークごとに表示(&N)");
          oToolStripMenuItem.Checked = oStgsExpert.bEachNet;
          oToolStripMenuItem.CheckOnClick = true;

          oToolStripMenuItem = (ToolStripMenuItem)oMenu.Items.Add("コマンド対象だけ表示(&D)");
          oToolStripMenuItem.Checked = oStgsExpert.bCmdNetOnly;
          oToolStripMenuItem.CheckOnClick = true;

          oToolStripMenuItem = (ToolStripMenuItem)oMenu.Items.Add("値が null の項目を非表示(&1)");
          oToolStripMenuItem.Checked = oStgsExpert.bHideNullValue;
          oToolStripMenuItem.CheckOnClick = true;
          loMenuExtend.Add(oToolStripMenuItem);

          oToolStripMenuItem = (ToolStripMenuItem)oMenu.Items.Add("識別が null の項目を非表示(&2)");
          oToolStripMenuItem.Checked = oStgsExpert.bHideNullId;
          oToolStripMenuItem.CheckOnClick = true;
          loMenuExtend.Add(oToolStripMenuItem);
        }
        // This skips the four expert toggles above. iCount is not read after the null notation
        // item.
        iCount += 4;
        // null 表記。
        if (bInitial) {
          CWait.iCurrent++;
          oNullText = (ToolStripMenuItem)oMenu.Items.Add("null 表記(&3)");
          // The null notation submenu is enabled unless both null hide toggles are on.
          oNullText.Enabled = !oStgsExpert.bHideNullValue || !oStgsExpert.bHideNullId;
          oNullText.DropDownItemClicked += oMenuOndemandClicked;
          oToolStripDropDownMenu = (ToolStripDropDownMenu)oNullText.DropDown;
          oToolStripDropDownMenu.ShowImageMargin = false;
          oToolStripDropDownMenu.ShowCheckMargin = true;
          oToolStripDropDownMenu.Closing += ToolStripDropDownClosing;
          oToolStripDropDownMenu.PreviewKeyDown += DropDownMenuPreviewKeyDown;
          bFound = false;
          for (iIndex = 0; iIndex < saNullSign.Length; iIndex++) {
            CWait.iCurrent++;
            sText = saNullSign[iIndex];
            // The loop index doubles as the label counter. The fallback below uses iIndex after
            // the loop, which equals the list length.
            oToolStripMenuItem = (ToolStripMenuItem)oNullText.DropDownItems.Add(sText + sSc(iIndex));
            if (sText == oStgsExpert.sNullSign) {
              oToolStripMenuItem.Checked = true;
              bFound = true;
            }
            oToolStripMenuItem.Tag = new object[] { EMenu.NullSign, sText };
          }
          if (!bFound) {
            oToolStripMenuItem = (ToolStripMenuItem)oNullText.DropDownItems.Add(oStgsExpert.sNullSign + sSc(iIndex));
            oToolStripMenuItem.Checked = true;
            oToolStripMenuItem.Tag = new object[] { EMenu.NullSign, oStgsExpert.sNullSign };
          }
          loMenuExtend.Add(oNullText);
        }
        iCount++;
      }
      if (bInitial) {
        CWait.iCurrent += 3;
        oMenu.Items.Add(new ToolStripSeparator());
        // The extend toggle's saved state decides below which collected items are hidden in the
        // snapshot.
        oToolStripMenuItem = (ToolStripMenuItem)oMenu.Items.Add("メニュー拡張(&E)");
        oToolStripMenuItem.Checked = oStgsMain.bExtendMenu;
        oToolStripMenuItem.CheckOnClick = true;

        // 初期化。
        oToolStripMenuItem = (ToolStripMenuItem)oMenu.Items.Add("設定を初期化して再起動(&Z)");
        // 初回メニュー作成時の情報を保管して差し替え。
        oaMenuSetting = new ToolStripItem[oMenu.Items.Count];
        // The snapshot is taken after every item exists, so later restores keep the order that the
        // refresh arithmetic counts on. Hidden items stay in the array with Visible false, so
        // positions do not shift.
        for (iIndex = 0; iIndex < oMenu.Items.Count; iIndex++) {
          ToolStripItem oTsi = oMenu.Items[iIndex];
          oaMenuSetting[iIndex] = oTsi;
          if (!oStgsMain.bExtendMenu && loMenuExtend.Contains(oTsi)) {oTsi.Visible = false;}
        }
      }
      // Resetting the request means the next call only restores the snapshot unless an update is
      // requested again.
      eMenuUpdate = EMenuUpdate.None;
    }
  }
}
