/*
 * Runs the on-demand menu. oMenuOndemandOpening chooses the normal or the settings menu from
 * Shift, bMenuSetting and bMenuOndemandInvert, then builds it. MenuOndemandNormal builds the
 * normal menu once and afterwards reuses its saved item array. oMenuOndemandClicked applies a
 * click either through an object[] Tag whose first element is an EMenu, or through the item's
 * display text. Setting changes go to oStgsMain or oStgsExpert with bModified set, and changes
 * that alter the value lists set bUpdate on each class in oaCMClass. Helpers give radio-style
 * checks, read the build time from the PE header and open the help document.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.WindowsAPICodePack.Net;

namespace RestartNet
{
	static partial class RestartNet
	{
		/// <summary>
		/// For tagged items, oaArg[0] is the EMenu and the other elements depend on it: command
		/// items carry two strings for bExecuteCommand, and radio items carry the chosen value.
		/// Untagged items drop through to the text switch further down, so changing any tool item's
		/// text, accelerator included, needs the same change in that switch.
		/// </summary>
		static void oMenuOndemandClicked(object sender, ToolStripItemClickedEventArgs e)
		{
			object oTag;
			string sText, sName, sCmd;
			bool bCopy;
			int iIndex;
			double dValue;
			string[] saState;
			ToolStripItem oItem;

			oItem = e.ClickedItem;
			if ((oTag = oItem.Tag) is object[])
			{
				object[] oaArg;
				EMenu eMenu;
				ECommand eCmd;
				CSettings.CMClass oCM;
				
				oaArg = (object[])oTag;
				eMenu = (EMenu)oaArg[0];
				eCmd = ECommand.None;
				switch (eMenu)
				{
					case EMenu.Restart:
						eCmd = ECommand.Restart;
						break;
					case EMenu.Enable:
						eCmd = ECommand.Enable;
						break;
					case EMenu.Disable:
						eCmd = ECommand.Disable;
						break;
					case EMenu.Lock:
						eCmd = ECommand.Lock;
						break;
					case EMenu.Unlock:
						eCmd = ECommand.Unlock;
						break;

					case EMenu.Interface:
						((CSettings.CInterface)oaArg[1]).eState ^= EState.Selected;
						oStgsMain.bModified = true;
						if (bExpert && oStgsExpert.bCmdNetOnly)
						{
							foreach (CSettings.CMClass oCM1 in oaCMClass)
							{
								if (oCM1 != null)
									oCM1.bUpdate = true;
							}
						}
						break;
					case EMenu.NetId:
						sText = (string)oaArg[1];
						if (sText != oStgsMain.sIdentifier)
						{
							UncheckAndCheckItem(oItem);
							oStgsMain.sIdentifier = sText;
							oStgsMain.bModified = true;
							bUpdateIfReq = true;
						}
						break;
					case EMenu.SamplesMax:
						iIndex = (int)oaArg[1];
						// A nonzero count makes the rebuild slow, so both menus are closed and the
						// wait window is shown. Afterwards bMenuSetting = true makes
						// oMenuOndemandOpening pick the settings menu again when oMenu.Show
						// reopens it. Zero rebuilds without closing.
						if (iIndex != oStgsMain.iIdSamplesMax)
						{
							oStgsMain.iIdSamplesMax = iIndex;
							oStgsMain.bModified = true;
							if (iIndex != 0)
							{
								((ToolStripDropDownMenu)oItem.Owner).Close();
								oMenu.Close();
								CWait.Show("設定メニューを更新しています。\r\nお待ちください。");
							}
							UncheckAndCheckItem(oItem);
							eMenuUpdate = EMenuUpdate.Samples;
							MenuOndemandSetting();
							if (iIndex != 0)
							{
								CWait.Close();
								bMenuSetting = true;
								oMenu.Show();
							}
						}
						break;

					case EMenu.NullSign:
						sText = (string)oaArg[1];
						// The null sign appears in every class's listing, so all non-null classes
						// are flagged with bUpdate.
						if (sText != oStgsExpert.sNullSign)
						{
							UncheckAndCheckItem(oItem);
							oStgsExpert.sNullSign = sText;
							foreach (CSettings.CMClass oCM1 in oaCMClass)
							{
								if (oCM1 != null)
									oCM1.bUpdate = true;
							}
							oStgsExpert.bModified = true;
						}
						break;
					case EMenu.SelectProperty:
						oCM = (CSettings.CMClass)oaArg[1];
						sName = (string)oaArg[2];
						// Properties are multi-select. XOR flips Selected for this property alone,
						// and the item's check is toggled directly instead of through
						// UncheckAndCheckItem.
						oCM.dcProperty[sName] ^= EState.Selected;
						ToolStripMenuItem oMenu1 = (ToolStripMenuItem)e.ClickedItem;
						oMenu1.Checked = !oMenu1.Checked;
						oStgsExpert.bModified = true;
						break;
					case EMenu.SelectId:
						sText = (string)oaArg[2];
						oCM = (CSettings.CMClass)oaArg[1];
						if (sText != oCM.sIdentifier)
						{
							UncheckAndCheckItem(oItem);
							oCM.sIdentifier = sText;
							oCM.bUpdate = true;
							((ToolStripMenuItem)oItem).Checked = true;
							oStgsExpert.bModified = true;
						}
						break;

					case EMenu.CopyDepthLevel:
						sText = (string)oaArg[1];
						if (sText != oStgsMain.oMenuCopy.sDepthLevel)
						{
							UncheckAndCheckItem(oItem);
							oStgsMain.oMenuCopy.sDepthLevel = sText;
							oStgsMain.bModified = true;
						}
						break;
					case EMenu.CopyCheck:
						// oaArg[1] to oaArg[3] form one set of three states, saved only if any of
						// them differs. For example, saved {"a","b","c"} and clicked {"a","b","x"}
						// give bCopy false, so the new array is stored.
						saState = new String[3];
						bCopy = true;
						for (int i = 0; i < 3; ++i)
						{
							saState[i] = (string)oaArg[i + 1];
							if (saState[i] != oStgsMain.oMenuCopy.saCheckState[i])
								bCopy = false;
						}
						if (!bCopy)
						{
							UncheckAndCheckItem(oItem);
							oStgsMain.oMenuCopy.saCheckState = saState;
							oStgsMain.bModified = true;
						}
						break;
					case EMenu.CopyDisable:
						sText = (string)oaArg[1];
						if (sText != oStgsMain.oMenuCopy.sDisabled)
						{
							UncheckAndCheckItem(oItem);
							oStgsMain.oMenuCopy.sDisabled = sText;
							oStgsMain.bModified = true;
						}
						break;
					case EMenu.CopySeparator:
						sText = (string)oaArg[1];
						if (sText != oStgsMain.oMenuCopy.sSeparator)
						{
							UncheckAndCheckItem(oItem);
							oStgsMain.oMenuCopy.sSeparator = sText;
							oStgsMain.bModified = true;
						}
						break;
					case EMenu.CopyTooltip:
						sText = (string)oaArg[1];
						if (sText != oStgsMain.oMenuCopy.sTooltip)
						{
							UncheckAndCheckItem(oItem);
							oStgsMain.oMenuCopy.sTooltip = sText;
							oStgsMain.bModified = true;
						}
						break;

					case EMenu.ScrollWheelFactor:
						dValue = (double)oaArg[1];
						if (dValue != oStgsMain.dScrollWheelFactor)
						{
							UncheckAndCheckItem(oItem);
							// The sign of the current factor is kept. Current -1.0 and chosen 2.0
							// store -2.0; a current 0 counts as positive. Reverse is enabled only
							// for a nonzero factor, because negating zero changes nothing.
							oStgsMain.dScrollWheelFactor = 
								(oStgsMain.dScrollWheelFactor < 0) ? -dValue : dValue;
							oStgsMain.bModified = true;
							oWheelReverse.Enabled = (oStgsMain.dScrollWheelFactor != 0);
							oWheelReverse.Checked = (oStgsMain.dScrollWheelFactor < 0);
						}
						break;
					case EMenu.WaitInterval:
						iIndex = (int)oaArg[1];
						if (iIndex != oStgsMain.iWaitUpdateInterval)
						{
							UncheckAndCheckItem(oItem);
							oStgsMain.iWaitUpdateInterval = iIndex;
							oStgsMain.bModified = true;
						}
						break;
					//
					// コマンド無
					//
					case EMenu.ShowValue:
					case EMenu.Class:
					case EMenu.ShowEventLog:
					case EMenu.ShowSelectNetwork:
					case EMenu.CommandNet:
						return;
					// An unknown kind closes the menu; it is logged only in the development
					// environment with logging on.
					default:
						oMenu.Close();
						if (bDevEnv && bLogOrMsg)
							LogAndShowMsg("oMenuOndemandClicked(): " + eMenu.ToString() + " 未実装。");
						break;
				}
				if (eCmd != ECommand.None)
				{
					// The menu is closed before the command runs with the two strings from
					// oaArg[1] and oaArg[2].
					oMenu.Close();
					bExecuteCommand(eCmd, (string)oaArg[1], (string)oaArg[2], ENetState.Any);
				}
				return;
			}

			//
			// ツール部分
			//
			sText = e.ClickedItem.Text;
			switch (sText)
			{
				case "指定位置に表示(&K)":
					oStgsMain.bDesignatedLocation = !oStgsMain.bDesignatedLocation;
					if (oStgsMain.bDesignatedLocation)
						oStgsMain.oLocation.X = int.MinValue;
					oStgsMain.bModified = true;
					return;
				case "メニューは必要時に作成(&A)":
					oStgsMain.bMakeMenuAtTime = !oStgsMain.bMakeMenuAtTime;
					oStgsMain.bModified = true;
					return;
				case "ネットワーク情報を更新(&P)":
					oMenu.Visible = false;
					CWait.Show("ネットワーク情報更新中です。\r\nお待ちください。");
					bUpdateIfReq = true;
					MenuOndemandNormal(true);
					CWait.Close();
					oMenu.Visible = true;
					return;
				case "ネットワークごとに表示(&N)":
					oStgsExpert.bEachNet = !oStgsExpert.bEachNet;
					oStgsExpert.bModified = true;
					return;
				case "コマンド対象だけ表示(&D)":
					oStgsExpert.bCmdNetOnly = !oStgsExpert.bCmdNetOnly;
					foreach (CSettings.CMClass oCM in oaCMClass)
					{
						if (oCM != null)
							oCM.bUpdate = true;
					}
					oStgsExpert.bModified = true;
					return;
				case "値が null の項目を非表示(&1)":
					oStgsExpert.bHideNullValue = !oStgsExpert.bHideNullValue;
					foreach (CSettings.CMClass oCM in oaCMClass)
					{
						if (oCM != null)
							oCM.bUpdate = true;
					}
					oStgsExpert.bModified = true;
					// oNullText stays enabled while at least one of the two kinds of null item is
					// still shown.
					oNullText.Enabled = !oStgsExpert.bHideNullValue || !oStgsExpert.bHideNullId;
					return;
				case "識別が null の項目を非表示(&2)":
					oStgsExpert.bHideNullId = !oStgsExpert.bHideNullId;
					foreach (CSettings.CMClass oCM in oaCMClass)
					{
						if (oCM != null)
							oCM.bUpdate = true;
					}
					oStgsExpert.bModified = true;
					oNullText.Enabled = !oStgsExpert.bHideNullValue || !oStgsExpert.bHideNullId;
					return;
				case "状態に関わらず実行(&F)":
					oStgsMain.bExecuteForce = !oStgsMain.bExecuteForce;
					oStgsMain.bModified = true;
					return;
				case "ネットワーク情報を都度更新(&S)":
					oStgsMain.bUpdateEachTime = !oStgsMain.bUpdateEachTime;
					oStgsMain.bModified = true;
					return;
				case "イベントログに復帰も表示(&R)":
					oStgsMain.bSysResumeLog = !oStgsMain.bSysResumeLog;
					oStgsMain.bModified = true;
					bUpdateEventLog = true;
					return;
				case "表示しない(&N)":
					// （逆の名称で変数を定義しているので「いいえ」が真。）
					oStgsMain.bWaitHideProgress = !oStgsMain.bWaitHideProgress;
					// The progress interval choice is enabled only while progress is displayed.
					oProgressInterval.Enabled = !oStgsMain.bWaitHideProgress;
					oStgsMain.bModified = true;
					return;
				case "タイトルのツールチップ表示(&T)":
					oStgsMain.bMenuTitleTooltip = !oStgsMain.bMenuTitleTooltip;
					oStgsMain.bModified = true;
					return;
				case "シフトで通常メニュー(&L)":
					oStgsMain.bShiftClickNormal = !oStgsMain.bShiftClickNormal;
					oStgsMain.bModified = true;
					return;
				case "シフトで更新表示(&U)":
					oStgsMain.bShiftClickUpdate = !oStgsMain.bShiftClickUpdate;
					oStgsMain.bModified = true;
					return;
				case "必要な都度昇格(&Y)":
					oStgsMain.bElevateEachTime = !oStgsMain.bElevateEachTime;
					oStgsMain.bModified = true;
					return;
				case "逆方向(&R)":
					// Negating keeps zero at zero, which matches the Enabled rule for the reverse
					// item set by ScrollWheelFactor.
					oStgsMain.dScrollWheelFactor = -oStgsMain.dScrollWheelFactor;
					oStgsMain.bModified = true;
					return;
				case "値の識別に参考値を表示(&J)":
					oStgsExpert.bShowSampleIdSetting = !oStgsExpert.bShowSampleIdSetting;
					oStgsExpert.bModified = true;
					// This follows the SamplesMax pattern: the menu is closed, waited on and
					// reopened as the settings menu only when sample ids are switched on.
					if (oStgsExpert.bShowSampleIdSetting)
					{
						oMenu.Close();
						CWait.Show("設定メニューを更新しています。\r\nお待ちください。");
					}
					eMenuUpdate = EMenuUpdate.SampleExpertId;
					MenuOndemandSetting();
					if (oStgsExpert.bShowSampleIdSetting)
					{
						CWait.Close();
						bMenuSetting = true;
						oMenu.Show();
					}
					return;
				case "設定を初期化して再起動(&Z)":
					oMenu.Close();
					// A flag is true when there is something to reset: unsaved changes or a saved
					// file. oStgsExpert may be null.
					bool bMain = (oStgsMain.bModified || File.Exists(CSettings.CMain.sPath));
					bool bExp = ((oStgsExpert != null && oStgsExpert.bModified) ||
						File.Exists(CSettings.CExpert.sPath));
					// With bNoMessage or nothing to reset, no dialog is shown and the flags pass
					// unchanged. Yes keeps the flags, No clears both so the app only restarts, and
					// Cancel returns without restarting.
					if (!bNoMessage & (bMain | bExp))
					{
						string sBoth;
						// こちらは単純にメッセージウインドウで警告
						sBoth = "初期化して再起動";
						DialogResult oDr = eShowMsg((bMain & bExp ? "主・Expert共":
							bMain ? "主" : "Expert") + "設定を"+ sBoth +"します。" + 
							"\r\n\n［はい(Y)］: " + sBoth + 
							"\r\n［いいえ(N)］: 単に再起動" +
							"\r\n［キャンセル］: 中止" , 
							MessageBoxButtons.YesNoCancel,
							MessageBoxIcon.Asterisk);
						if (oDr != DialogResult.Yes)
						{
							if (oDr == DialogResult.No)
								bMain = bExp = false;
							else
								return;
						}
					}
					// （常時再起動）
					if (bRestartApplicatin(bMain, bExp))
						Application.Exit();
					return;

				case "メニュー拡張(&E)":
					oStgsMain.bExtendMenu = !oStgsMain.bExtendMenu;
					// loMenuExtend holds the command items registered during the first build of
					// the normal menu.
					foreach (ToolStripItem oItem1 in loMenuExtend)
						oItem1.Visible = oStgsMain.bExtendMenu;
					dtCMenuCancel = DateTime.Now.AddSeconds(0.5);
					oStgsMain.bModified = true;
					return;

				case "説明書を開く(&H)":
					oMenu.Close();
					ShowHelp();
					return;
				case "バージョン情報(&V)":
					oMenu.Close();
					ShowVersion();
					return;
				case "終了(&X)":
					oMenu.Close();
					// The process result is set to 0 before exiting.
					iReturn = 0;
					Application.Exit();
					return;
			}
		}

		/// <summary>
		/// Gives radio behaviour within the owner's drop-down. Scanning from iStart, it clears the
		/// first checked item, stops there on the assumption that at most one is checked, and then
		/// checks oItem. OwnerItem and every scanned item must be ToolStripMenuItems, or the casts
		/// throw InvalidCastException. If oItem was the checked item, it is cleared and then
		/// checked again.
		/// </summary>
		static void UncheckAndCheckItem(ToolStripItem oItem, int iStart = 0)
		{
			ToolStripItemCollection oCollection;
			// トップメニューにチェックをしないメニューはない。
			oCollection = ((ToolStripMenuItem)oItem.OwnerItem).DropDownItems;
			for (int i = iStart; i < oCollection.Count; ++i)
			{
				ToolStripMenuItem oItem1;
				oItem1 = (ToolStripMenuItem)oCollection[i];
				if (oItem1.Checked)
				{
					oItem1.Checked = false;
					break;
				}
			}
			((ToolStripMenuItem)oItem).Checked = true;
		}

		#region ビルド日時取得
		/// <summary>
		/// Four bytes is the size of both the pointer stored at 0x3C and the PE signature it points
		/// to.
		/// </summary>
		const int SizeOfPointer = 4;
		/// <summary>
		/// Returns the link timestamp from the PE file header of oAsm, or of the executing assembly
		/// when null. Returns default(DateTime) when the file is not found.
		/// </summary>
		static DateTime dtBuildDateTime(Assembly oAsm)
		{
			Type type = typeof(IMAGE_FILE_HEADER);
			if (oAsm == null)
				oAsm = Assembly.GetExecutingAssembly();
			if (!File.Exists(oAsm.Location))
				return default(DateTime);

			// The buffer fits the header structure and is never smaller than the 4-byte pointer
			// read first.
			byte[] bBuffer = new byte[Math.Max(Marshal.SizeOf(type), SizeOfPointer)];
			// バッファ・アドレスは、PEシグネチャの16進数4桁
			using (FileStream fs = new FileStream(oAsm.Location, FileMode.Open, FileAccess.Read))
			{
				// Offset 0x3C holds the file offset of the PE signature. Skipping the 4-byte
				// signature lands on IMAGE_FILE_HEADER.
				fs.Position = 0x3C;
				fs.Read(bBuffer, 0, SizeOfPointer);
				fs.Position = BitConverter.ToUInt32(bBuffer, 0) + SizeOfPointer;
				fs.Read(bBuffer, 0, bBuffer.Length);
			}
			// Pinning keeps the buffer's address fixed while Marshal.PtrToStructure reads it; the
			// handle is freed in finally.
			GCHandle gBuffer = GCHandle.Alloc(bBuffer, GCHandleType.Pinned);
			try
			{
				IMAGE_FILE_HEADER oFileHeader = (IMAGE_FILE_HEADER)Marshal.PtrToStructure(
					gBuffer.AddrOfPinnedObject(), type);
				TimeZone oTimeZone = TimeZone.CurrentTimeZone;
				DateTime oEpoch = new DateTime(1970, 1, 1);

				// TimeDateStamp counts seconds from the Unix epoch in UTC. For example, 3600 gives
				// one hour after the epoch, which is then converted to local time.
				return oTimeZone.ToLocalTime(oEpoch.AddSeconds(oFileHeader.TimeDateStamp));
			}
			finally
			{
				gBuffer.Free();
			}
		}
		#endregion

		static bool bShowHelpFile(string sHelp, out string sViewer, out string sError)
		{
			try
			{
				Process oProcess;
				// Opens the file with its associated viewer. The viewer's process name is
				// reported, and the process handle is released straight away. A viewer that is
				// already running gets the file without a new process, and no name is reported.
				// Mono's shell execute on Unix starts only executables, so the document is handed
				// to xdg-open, as the Windows shell hands it to its viewer.
				if (Environment.OSVersion.Platform == PlatformID.Unix && File.Exists(sHelp))
					oProcess = Process.Start("xdg-open", "\"" + sHelp + "\"");
				else
					oProcess = Process.Start(sHelp);
				sViewer = oProcess == null ? "" : oProcess.ProcessName;
				if (oProcess != null) oProcess.Dispose();
				sError = "";
			}
			catch (Exception oE)
			{
				// Any exception from Process.Start becomes a false result with the message in
				// sError and an empty sViewer.
				sError = "ヘルプ・ファイルを開けません。" +
					"\r\n" + oE.Message;
				sViewer = "";
				return false;
			}
			return true;
		}

		static void oMenuOndemandOpening(object sender, CancelEventArgs e)
		{
			bool bNormal;

			// An already visible menu is closed first, before the choice is made.
			if (oMenu.Visible)
				oMenu.Close();

			// Shift押下は左クリックの時のメニュー設定と逆
			bNormal = ((Control.ModifierKeys & Keys.Shift) == Keys.Shift) ? oStgsMain.bShiftClickNormal : !oStgsMain.bShiftClickNormal;
			// （Shift押下を逆にとらえるかどうか決めてから復旧メニュー項目を見る）
			if (bMenuSetting)
				bNormal = false;
			// bMenuOndemandInvert is a one-shot flip that is cleared once used. Example: with
			// bShiftClickNormal false and no Shift, bNormal is true, and the invert turns it to
			// false.
			if (bMenuOndemandInvert)
			{
				bNormal = !bNormal;
				bMenuOndemandInvert = false;
			}

			// （最初だけはメニューが空なので作ってから判断。）
			bool bMakeMenu;
			// The wait window is shown only when a build will happen. The normal menu is rebuilt
			// if it has never been built, if an update was requested, or if updating each time is
			// on; the settings menu is rebuilt only on its first build.
			bMakeMenu = (bNormal) ? (oaMenuNormal == null || bUpdateIfReq || oStgsMain.bUpdateEachTime) 
				: (oaMenuSetting == null);
			if (bMakeMenu)
				CWait.Show((bNormal ? null : "設定") + "メニュー準備中です。\r\nお待ちください。");

			if (bNormal)
			{	// 通常メニュー
				MenuOndemandNormal(false);
			}
			else
			{	// 設定メニュー
				MenuOndemandSetting();
			}
			// Clearing here means a forced settings menu applies to one opening only.
			bMenuSetting = false;
			if (bMakeMenu)
				CWait.Close();
		}

		/// <summary>
		/// The first call, with oaMenuNormal null, creates the items and saves them in oaMenuNormal
		/// at the end. Later calls re-add that array and walk it with iItem in creation order, so
		/// each item created in the build needs the same iItem step on reuse. With bUpdate true,
		/// the current items are kept instead of being cleared.
		/// </summary>
		static void MenuOndemandNormal(bool bUpdate)
		{
			ToolStripItem oItem;
			int iItem = 0;

			if (!bUpdate)
				oMenu.Items.Clear();

			bool bMakeMenu = (oaMenuNormal == null);

			oMenu.ShowCheckMargin = false;
			if (bMakeMenu)
			{
				oItem = oMenu.Items.Add("OnDemand" + sTitleTail);
				SetMenuTitle(oItem, false);
			}
			else
			{
				oMenu.Items.AddRange(oaMenuNormal);
				// iItem starts past the title item.
				++iItem;
			}

			// ネットワーク情報の更新（ネットワーク状態より先に。）
			if (!bMakeMenu)
			{	// 更新、かつ。
				// ［更新するとき］または［情報更新・都度］
				if (bUpdateIfReq || oStgsMain.bUpdateEachTime)
					UpdateInterface();
			}
			// 再起動の追加
			AddOndemandMenu(bMakeMenu, "再起動する(&R)", EMenu.Restart, iItem++,
				ENetState.Any);
			// 有効の追加
			AddOndemandMenu(bMakeMenu, "有効にする(&E)", EMenu.Enable, iItem++,
				ENetState.Disabled);
			// 無効の追加
			AddOndemandMenu(bMakeMenu, "無効にする(&D)", EMenu.Disable, iItem++,
				ENetState.Enabled);
			// ロックの追加
			AddOndemandMenu(bMakeMenu, "ロックする(&L)", EMenu.Lock, iItem++,
				ENetState.Unlocked);
			// アンロックの追加
			AddOndemandMenu(bMakeMenu, "アンロックする(&U)", EMenu.Unlock, iItem++,
				ENetState.Locked);

			ToolStripMenuItem oToolMenu;
			ConnectivityStates eState;
			if (bMakeMenu)
			{	// 拡張可能項目
				// コマンド拡張対象
				for (int i = 0; i < 2; ++i)
				{
					oItem = oMenu.Items[oMenu.Items.Count - i - 1];
					loMenuExtend.Add(oItem);
					oItem.Visible = oStgsMain.bExtendMenu;
				}
				// ネットワーク接続状況
				oToolMenu = (ToolStripMenuItem)oMenu.Items.Add("ネットワーク接続状況(&C)");
				ToolStripDropDownMenu oDropDown = (ToolStripDropDownMenu)oToolMenu.DropDown;
				oDropDown.ShowImageMargin = false;
				oDropDown.ShowCheckMargin = true;
				oDropDown.Closing += ToolStripDropDownClosing;
				oDropDown.PreviewKeyDown += DropDownMenuPreviewKeyDown;
				// ネットワーク接続の複数選択（チェック対象）メニュー作成
				ConnectivityStates[] eaState = {
					ConnectivityStates.None,
					ConnectivityStates.IPv4NoTraffic, ConnectivityStates.IPv4Subnet,
					ConnectivityStates.IPv4LocalNetwork, ConnectivityStates.IPv4Internet,
					ConnectivityStates.IPv6NoTraffic, ConnectivityStates.IPv6Subnet,
					ConnectivityStates.IPv6LocalNetwork, ConnectivityStates.IPv6Internet
				};
				ToolStripItemCollection oCollection = oToolMenu.DropDownItems;
				foreach (ConnectivityStates eState1 in eaState)
				{
					// ConnectivityStates.None is 0 and is labelled "Disconnected".
					oCollection.Add(
						((int)eState1 == 0) ? "Disconnected" : eState1.ToString()).Tag = eState1;
				}
			}
			else
			{
				oToolMenu = (ToolStripMenuItem)oMenu.Items[iItem++];
			}
			// ネットワーク接続状態の表示
			// （昇格して処理するとシステムが認知しないかもしれない。）
			eState = NetworkListManager.Connectivity;
			foreach (ToolStripMenuItem oSubMenu in oToolMenu.DropDownItems)
			{
				ConnectivityStates eUp;
				eUp = (ConnectivityStates)oSubMenu.Tag;
				// Zero matches only an exact None; each other flag is checked when all its bits
				// are set. For example, IPv4Internet|IPv6NoTraffic checks those two items and
				// leaves Disconnected unchecked.
				oSubMenu.Checked = ((int)eUp == 0) ? eState == eUp : (eState & eUp) == eUp;
			}

			// ネットワーク情報
			if (bMakeMenu)
			{
				oToolMenu = (ToolStripMenuItem)oMenu.Items.Add("ネットワーク情報(&S)");
				ToolStripDropDownMenu oDropDown = (ToolStripDropDownMenu)oToolMenu.DropDown;
				oDropDown.ShowImageMargin = false;
				oDropDown.ShowCheckMargin = false;
				oDropDown.PreviewKeyDown += DropDownMenuPreviewKeyDown;
			}
			else
			{
				oToolMenu = (ToolStripMenuItem)oMenu.Items[iItem++];
				// 項目の更新
				for (int i = oToolMenu.DropDownItems.Count-1; i >= 0; --i)
				{
					MenuDisposeItems(oToolMenu.DropDownItems[i]);
				}
			}
			foreach (KeyValuePair<string, CSettings.CInterface> oPair in oStgsMain.dcInterface)
			{
				CSettings.CInterface oIface;
				oIface = oPair.Value;
				// Only interfaces whose state equals Show exactly are listed, and the submenu is
				// disabled when none are.
				if (oIface.eState == EState.Show)
				{	// （同じにしても重複しない Keypair）
					oItem = oToolMenu.DropDownItems.Add(oIface.sId);
					AddMenuNetState(oPair, (ToolStripMenuItem)oItem, false);
				}
			}
			oToolMenu.Enabled = (oToolMenu.DropDownItems.Count > 0);

			// ネットワーク情報を更新
			if (bMakeMenu)
				oItem = oMenu.Items.Add("ネットワーク情報を更新(&P)");
			else
				oItem = oMenu.Items[iItem++];
			// The manual refresh item is hidden while updating each time, since every opening
			// already refreshes.
			oItem.Visible = !oStgsMain.bUpdateEachTime;

			if (bLogSource)
			{	// イベントログ
				if (bMakeMenu)
				{
					oItem = oMenu.Items.Add("イベントログを表示(&G)");
					oItem.MouseUp += oMenuItemMouseUp;
					oItem.Tag = new object[] { EMenu.ShowEventLog, false };
				}
				else
				{
					// On reuse, the event log item needs only an index step.
					++iItem;
				}
			}

			if (bExpert)
			{
				// セパレータ
				if (bMakeMenu)
					oMenu.Items.Add(new ToolStripSeparator());
				else
					++iItem;
				// エキスパート設定項目
				int iClassId = 0;
				// iClassId counts only existing classes and numbers their items through sSc. The
				// set of existing classes must be the same on build and reuse, or iItem goes out
				// of step.
				foreach (CSettings.CMClass oCM in oaCMClass)
				{
					if (oCM != null)
					if ((oCM.eState & EState.Exist) != 0)
					{
						++iClassId;
						if (bMakeMenu)
						{
							oItem = oMenu.Items.Add(oCM.oCmc.sName + sSc(iClassId));
						oItem.Tag = new object[] { EMenu.ShowValue, oCM, false, false };
						oItem.MouseUp += oMenuItemMouseUp;
						}
						else
							oItem = oMenu.Items[iItem++];
						// Items are hidden rather than removed, so the indexes stay stable.
						oItem.Visible = (oCM.eState == EState.Show);
					}
				}
			}

			if (bMakeMenu)
			{
				// ツール・メニューを終端で足す
				// セパレータ
				oMenu.Items.Add(new ToolStripSeparator());
				AddHelpMenu(oMenuOndemandClicked);
				oMenu.Items.Add("終了(&X)");

				// The snapshot is taken after the tool items are added, so reuse restores the
				// whole menu.
				oaMenuNormal = new ToolStripItem[oMenu.Items.Count];
				for (int i = 0; i < oMenu.Items.Count; ++i)
					oaMenuNormal[i] = oMenu.Items[i];
			}
		}
	}
}
