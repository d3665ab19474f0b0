/*
 * Handles shutdown cleanup, command-line parsing and the tray-menu actions of the static class.
 * ApplicationExit unsubscribes the event handlers, hides the tray icon, saves any modified
 * settings, stops the background worker and disposes menus and WMI classes. bReadArgs walks the
 * arguments once and sets shared static flags; bSetCommand lets only one command be chosen. In
 * Resume mode, PowerModeChanged reruns the restart after each wake, and oMenuResumeClicked picks
 * its action by the clicked item's text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Threading;
using System.Windows.Forms;

using Microsoft.Win32;

using static RestartNet.CSettings;

namespace RestartNet
{
	static partial class RestartNet
	{
		#region Methods


		static void ApplicationExit(object sender, EventArgs e)
		{
			// The handler removes itself first, so a later raise of ApplicationExit does not run
			// this cleanup a second time.
			Application.ApplicationExit -= ApplicationExit;

			// PowerModeChanged is unsubscribed only when the command is Resume.
			if (eCommand == ECommand.Resume)
				SystemEvents.PowerModeChanged -= PowerModeChanged;
			SystemEvents.SessionEnding -= SessionEnding;

			// The icon is hidden before disposal so it leaves the notification area at once.
			if (oNotifyIcon != null) {
				oNotifyIcon.Visible = false;
				oNotifyIcon.Dispose();
			}

			// Both settings saves use this one timestamp, so they carry the same date.
			DateTime dtNow = DateTime.Now;
			string sMsg;

			// ----- Matome設定
			if (oStgsMain.bModified) {
				oStgsMain.dtDate = dtNow;
				oStgsMain.sMyVersion = sMyVersion;
				CSettings.Save(CMain.sPath, oStgsMain, out sMsg);
				// Save reports failure through a non-null sMsg. The message is logged when logging
				// is on, and shown only while the session is not ending and -NoMessage was not
				// given.
				if (sMsg != null) {
					if (bLog)
						WriteLog(sMsg);
					if (!bSessionEnding && !bNoMessage)
						eShowMsg(sMsg);
				}
			}
			// The expert settings object may be null, so it is checked before its flag.
			if (oStgsExpert != null && oStgsExpert.bModified) {
				oStgsExpert.dtDate = dtNow;
				oStgsExpert.sMyVersion = sMyVersion;
				CSettings.Save(CExpert.sPath, oStgsExpert, out sMsg);
				if (sMsg != null) {
					if (bLog)
						WriteLog(sMsg);
					if (!bSessionEnding && !bNoMessage)
						eShowMsg(sMsg);
				}
			}

			if (oMutex != null)
				oMutex.Close();

			// ----- Liberate BackgroundWorker.
			if (oBkWorker != null) {
				if (oBkWorker.IsBusy && oBkWorker.WorkerSupportsCancellation)
					oBkWorker.CancelAsync();
				// CancelAsync only sets a flag; this loop holds the exit path until the worker has
				// ended, polling every 100 ms, so the worker is never disposed while running. IsBusy
				// clears only when the completion posted to this thread runs, so the loop lets it
				// run. The reader stops at its next check of CancellationPending and marks the
				// run cancelled, so the completion shows nothing.
				while (oBkWorker.IsBusy) {
					Application.DoEvents();
					Thread.Sleep(100);
				}
				oBkWorker.Dispose();
				oBkWorker = null;
				// oBkStatus is disposed only here, together with the worker.
				oBkStatus.Dispose();
			}

			// ----- Liberate ContextMenuStrip.
			CWait.Dispose();
			if (oMenu != null)
				DisposeContextMenu(oMenu);
			if (oMenuIf != null)
				DisposeContextMenu(oMenuIf);
			if (oDisp != null)
				DisposeContextMenu(oDisp);
			if (oEventLog != null)
				DisposeContextMenu(oEventLog);
			// Individual items are disposed only under this setting. The first item's IsDisposed
			// check skips arrays already freed along with the menus above.
			if (oStgsMain.bMenuItemDispose) {
				ToolStripItem[][] oaMenu = new ToolStripItem[][] { oaMenuNormal, oaMenuSetting };
				foreach (ToolStripItem[] oMenu in oaMenu) {
					if (oMenu != null && !oMenu[0].IsDisposed)
						for (int i = 0; i < oMenu.Length; i++)
							MenuDisposeItems(oMenu[i]);
				}
			}

			// Per-interface menus exist only in expert mode, and any slot may be null.
			if (bExpert) {
				for (int i = 0; i < oaCMClass.Length; i++) {
                    CMClass oItem = oaCMClass[i];
					if (oItem != null) {
						if (oItem.oCMenu != null)
							DisposeContextMenu(oItem.oCMenu);
						if (oItem.oCMenuEachNet != null)
							DisposeContextMenu(oItem.oCMenuEachNet);
					}
				}
			}

			// ----- Liberate ManagementClass.
			for (int i = 0; i < oaCmc.Length; i++) {
				// Empty slots are skipped; the class and its object collection are disposed
				// separately.
				CManagementClass oCmc = oaCmc[i];
				if (oCmc != null) {
					if (oCmc.oMc != null)
						oCmc.oMc.Dispose();
					if (oCmc.oMoc != null)
						oCmc.oMoc.Dispose();
				}
			}
			// ----- 終わり
			iReturn = 0;
		}

		/// <summary>
		/// The menu is closed before disposal, and its items are disposed first only when
		/// bMenuItemDispose is set.
		/// </summary>
		internal static void DisposeContextMenu(ContextMenuStrip oM)
		{
			oM.Close();
			if (oStgsMain.bMenuItemDispose)
				MenuDisposeItems(oM);
			oM.Dispose();
		}

		internal static DialogResult eShowMsg(string sMsg)
			{ return eShowMsg(sMsg, null, MessageBoxButtons.OK, MessageBoxIcon.Information); }
		static DialogResult eShowMsg(string sMsg, MessageBoxButtons eBtn, MessageBoxIcon eIcon)
			{ return eShowMsg(sMsg, null, eBtn, eIcon); }
		/// <summary>
		/// A null caption falls back to sMyName.
		/// </summary>
		static DialogResult eShowMsg(string sMsg, string sCaption, MessageBoxButtons eBtn, MessageBoxIcon eIcon)
			{ return MessageBox.Show(sMsg, sCaption != null ? sCaption : sMyName, eBtn, eIcon); }

		#region Command line arguments

		//	コマンドライン引数を処理する。
		static bool bReadArgs(string[] saArg)
		{
			// iItems bounds the look-ahead of options that consume the next argument.
			int iItems = saArg.Length;
			for (int i = 0; i < saArg.Length; i++) {
				string sArg = saArg[i];
				// Matching is case-insensitive through sLower, while sArg keeps the original text
				// for messages and GUID parsing.
				string sLower = saArg[i].ToLower();
				#region Commands.
				switch (sLower) {
					case "restart":
					case "re":
						if (!bSetCommand(ECommand.Restart))
							return false;
						break;
					case "enable":
					case "en":
						if (!bSetCommand(ECommand.Enable))
							return false;
						break;
					case "disable":
					case "di":
						if (!bSetCommand(ECommand.Disable))
							return false;
						break;
					case "lock":
					case "lo":
						if (!bSetCommand(ECommand.Lock))
							return false;
						break;
					case "unlock":
					case "un":
						if (!bSetCommand(ECommand.Unlock))
							return false;
						break;
					case "resume":
					case "rs":
						if (!bSetCommand(ECommand.Resume))
							return false;
						break;
					case "source":
					case "so":
						if (!bSetCommand(ECommand.Source))
							return false;
						break;
					// Selects a settings number: "-3" makes sStgsNum "3".
					case "-0":
					case "-1":
					case "-2":
					case "-3":
					case "-4":
					case "-5":
					case "-6":
					case "-7":
					case "-8":
					case "-9":
						sStgsNum = sArg.Substring(1, 1);
						break;
					#endregion Commands

					#region Options.
					case "-ondemand":
					case "-on":
						bOnDemand = true;
						break;
					case "-ifdisconnected":
					case "-if":
						bIfDisconnected = true;
						break;
					case "-ifunknowndhcpserver":
					case "-ifunknowndhcp":
					case "-ifdhcp":
					case "-id":
						bIfUnknownDhcp = true;
						break;
					case "-in":
					case "-ifnotinet":
						bIfNotInet = true;
						break;
					// Consumes the next argument as seconds in the range 0 to cdDelayMax. For
					// example, "-delay 2.5" gives iDelay 2500 ms, and the cast truncates, so
					// 0.0004 gives 0.
					case "-delay":
					case "-de":
						i++;
						if (i >= iItems) {
							if (bLogOrMsg)
								CmdLineError("\"" + sArg + "\" に続けて時間[秒]が必要です。");
							return false;
						}
						sDelay = saArg[i];
						double dDelay;
						if (!double.TryParse(sDelay, out dDelay) || dDelay < 0d || dDelay > cdDelayMax) {
							if (bLogOrMsg) {
								CmdLineError("\"" + sArg + "\" の時間[秒]が不正です。" + sDelay);
							}
							return false;
						}
						iDelay = (int)(dDelay * 1e+3);
						break;
					case "-nomessage":
					case "-nm":
						bNoMessage = true;
						break;
					case "-aknowledge":
					case "-acknowledge":
					case "-ac":
						bAcknowledge = true;
						break;
					case "-errorexit":
					case "-er":
						bErrorExit = true;
						break;
					case "-log":
					case "-lo":
						// Without an event log source, the option is reported and ignored, but
						// parsing continues because this is a break, not a return false.
						if (!bLogSource) {
							CmdLineError("\"" + sArg + "\" にはイベントログ・ソース作成が必要です。\r\n指定を無視します。");
							break;
						}
						bLog = true;
						break;
					case "-expert":
					case "-ex":
						bExpert = true;
						break;
					case "-notelevate":
					case "-ne":
						bNotElevate = true;
						break;
					// Has no short form. The next argument must be a non-negative integer, stored
					// in iParent.
					case "-wait":
						i++;
						if (i >= iItems) {
							if (bLogOrMsg)
								CmdLineError("\"" + sArg + "\" に続けてプロセスIDが必要です。");
							return false;
						}
						if (!int.TryParse(saArg[i], out iParent) || iParent < 0) {
							if (bLogOrMsg) {
								CmdLineError("\"" + sArg + "\" に続けて指定されたプロセスIDが不正です。" + saArg[i]);
							}
							return false;
						}
						break;
					#endregion Options

					// Empty arguments are skipped, and unknown dash options fail. Any other
					// argument longer than 32 characters is taken once as the interface GUID; a
					// second one falls to the error branch.
					default:
						if (sLower.Length != 0) {
							if (sLower[0] == '-') {
								if (bLogOrMsg)
									CmdLineError("オプション \"" + sArg + "\" は定義されていません。");
								return false;
							} else if(!bGuidArg && sLower.Length > 32) {
								try {
									// The Guid constructor throws on malformed text, which the
									// catch turns into a command error. ToString then stores it as
									// lowercase hyphenated digits without braces.
									Guid gd = new Guid(sArg);
									sIfGuid = gd.ToString();
									bGuidArg = true;
								} catch {
									if (bLogOrMsg)
										CmdLineError("コマンド \"" + sArg + "\" は定義されていません。");
									return false;
								}
							} else {
								if (bLogOrMsg)
									CmdLineError("コマンド \"" + sArg + "\" は定義されていません。");
								return false;
							}
						}
						break;
				}
			}
			return true;
		}

		static void CmdLineError(string sError)
		{
			LogAndShowMsg("コマンドラインに誤りがあります。\r\n" + sError);
		}

		/// <summary>
		/// Repeating the same command is accepted, so "re restart" passes, while "re en" fails as a
		/// duplicate.
		/// </summary>
		static bool bSetCommand(ECommand eCmd)
		{
			if (eCmd == eCommand)
				return true;
			if (eCommand == ECommand.None) {
				eCommand = eCmd;
				return true;
			}
			CmdLineError(string.Format("コマンドが重複しています。{0}, {1}", eCommand, eCmd));
			return false;
		}

		#endregion Command line arguments

		#region Application specific

		/// <summary>
		/// After the first failed write, logging is switched off for the rest of the run, so later
		/// calls do nothing.
		/// </summary>
		static void WriteLog(string sLog)
		{
			try {
				EventLog.WriteEntry(csLogSource, sLog);
			} catch {
				bLog = false;
			}
		}

		/// <summary>
		/// Builds one line of options. The header becomes "Option:" when exactly one is set and is
		/// followed by "(none)" when none are.
		/// </summary>
		static void ShowSettings()
		{
			List<string> lsLine = new List<string>();
			lsLine.Add("Options:");
			if (bIfDisconnected)
				lsLine.Add("-IfDisconnected");
			if (bIfUnknownDhcp)
				lsLine.Add("-IfUnknownDhcp");
			if (bIfNotInet)
				lsLine.Add("-in");
			if (bErrorExit)
				lsLine.Add("-ErrorExit");
			if (iDelay > 0)
				lsLine.Add("-Delay " + sDelay);
			if (bNoMessage)
				lsLine.Add("-NoMessage");
			if (bAcknowledge)
				lsLine.Add("-Acknowledge");
			if (bNotElevate)
				lsLine.Add("-NotElevate");
			if (sStgsNum.Length > 0)
				lsLine.Add("-" + sStgsNum);
			if (bLog)
				lsLine.Add("-Log");
			if (lsLine.Count == 1)
				lsLine.Add("(none)");
			else if (lsLine.Count == 2)
				lsLine[0] = "Option:";
			InitDisp(eCommand.ToString() + " 設定内容", false);
			oDisp.Items.Add(string.Join(" ", lsLine.ToArray()));
			oDisp.Items.Add("GUID: " + sIfGuid);
			if (sIfDescription != null)
				oDisp.Items.Add("Description: " + sIfDescription);
			oDisp.Items.Add("Administrator Role: " + bAdministrator);
			ShowContextMenu(oDisp);
		}

		static void ShowLog()
		{
			InitDisp(eCommand.ToString() + " 動作履歴", false);

			bool bThisYear;
			DateTime dtNow;
			dtNow = DateTime.Now;
			dtNow = dtNow.AddHours(1d);		// DstChangeで1時間遅れる。
			// Whether dates show the year depends on this: if the start was in an earlier year,
			// the full yyyy/MM/dd format is used for every line.
			bThisYear = dtNow.Year == dtStart.Year;
			oDisp.Items.Add(string.Format(
				bThisYear ? "開始 {0:M/d (ddd) HH:mm}、再起動 {1:#,0} / 実行要求 {2:#,0}" : "開始 {0:yyyy/MM/dd (ddd) HH:mm}、再起動 {1:#,0} / 実行要求 {2:#,0}", dtStart, iResumeRestart, iResumeRun)); 
			oDisp.Items.Add("（凡例）日時\u3000実行前の状態\u3000結果");
			// Each entry's eResume value is cast to an int and used as an index into saStatus for
			// the result text.
			foreach (CResumeLog oLog in loLog) {
				string sNet;
				switch (oLog.eNetResult) {
					// Never and Any are both shown as not collected.
					case ENetState.Never:
					case ENetState.Any:
						sNet = "未採取";
						break;
					case ENetState.Connected:
						sNet = "接続";
						break;
					case ENetState.Disconnected:
						sNet = "切断";
						break;
					case ENetState.InetConnected:
						sNet = "InetC";
						break;
					case ENetState.InetDisconn:
						sNet = "InetD";
						break;
					default:
						sNet = oLog.eNetResult.ToString();
						break;
				}
				oDisp.Items.Add(string.Format(
					bThisYear ? "{0:M/d (ddd) HH:mm:ss} {1} {2}" : "{0:yyyy/MM/dd (ddd) HH:mm:ss} {1} {2}",
					oLog.dtDate, sNet, saStatus[(int)oLog.eResume]));
			}
			ShowContextMenu(oDisp);
		}

		#endregion Application specific

		/// <summary>
		/// Ignores every mode except Resume. It waits iDelay milliseconds on the event thread, then
		/// restarts the interface with the current network state, and exits on failure only when
		/// -ErrorExit was given.
		/// </summary>
		static void PowerModeChanged(object sender, PowerModeChangedEventArgs e)
		{
			if (e.Mode != PowerModes.Resume)
				return;
			if (iDelay > 0)
				Thread.Sleep(iDelay);
			if (!bExecuteCommand(ECommand.Restart, sIfGuidBra, sIfDescription, eNetState()) && bErrorExit)
				Application.Exit();
		}

		#region Event handler.

		/// <summary>
		/// Dispatch is by item text, so these labels must match the menu texts exactly. Each
		/// handled item closes the menu before acting.
		/// </summary>
		static void oMenuResumeClicked(object sender, ToolStripItemClickedEventArgs e)
		{
			string sTxt = e.ClickedItem.Text;
			switch (sTxt) {
				case "直ぐに強制的に実行(&R)":
					oMenu.Close();
					bExecuteCommand(ECommand.Restart, sIfGuidBra, sIfDescription, ENetState.Any);
					break;
				case "ネットワーク情報を表示(&S)":
					oMenu.Close();
					// The wait dialog stays up while the WMI object is fetched, passed to
					// UpdateInterface and disposed, and closes before the result menu opens.
					CWait.Show("ネットワーク情報を取得中です。\r\nお待ちください。", 0);
					ManagementObject oMoNA = oGetManagementObject(oCmcMna, sIfGuidBra);
					UpdateInterface(sIfGuidBra, oMoNA);
					oMoNA.Dispose();
					InitDisp("ネットワーク情報", false);
					AddMenuNetState(oDisp);
					CWait.Close();
					ShowContextMenu(oDisp);
					break;
				case "設定を表示(&C)":
					oMenu.Close();
					ShowSettings();
					break;
				case "履歴を表示(&L)":
					oMenu.Close();
					ShowLog();
					break;
				case "説明書を開く(&H)":
					oMenu.Close();
					ShowHelp();
					break;
				case "バージョン情報(&V)":
					oMenu.Close();
					ShowVersion();
					break;
				case "終了(&X)":
					oMenu.Close();
					// Exits with code 0; ApplicationExit then runs the full cleanup.
					iReturn = 0;
					Application.Exit();
					break;
				case "イベントログを表示(&G)":
					break;
				case "ヘルプ(&H)":
					break;
				default:
					// Any unmatched item other than the first one is reported only in the
					// development environment with logging or messages allowed.
					if (e.ClickedItem != oMenu.Items[0])
						if (bDevEnv && bLogOrMsg)
							LogAndShowMsg("oMenuResumeClicked(): " + sTxt + " 未実装。");
					break;
			}
		}

		static void AddValueIfNotId(string sProperty, string sValue, List<string> ls)
		{
			// Properties whose name equals the identifier setting are left out of the list.
			if (sProperty == oStgsMain.sIdentifier)
				return;
			ls.Add(sProperty + ": " + sValue);
		}

		static void ShowHelp()
		{
            // The help file is the executable's path with a .pdf extension. A failure message is
            // logged or shown only when bLogOrMsg allows it.
            if (!bShowHelpFile(Path.ChangeExtension(sMyPath, "pdf"), out string _, out string sMsg))
                if (bLogOrMsg)
                    LogAndShowMsg(sMsg);
        }
        static void ShowVersion()
		{
			InitDisp("バージョン情報", false);
			oDisp.Items.Add(Application.ProductName + ": " + sMyVersion);
			// dtBuildDateTime is called with null and formatted to the minute.
			oDisp.Items.Add(string.Format("Build date: {0:yyyy/MM/dd HH:mm}", dtBuildDateTime(null)));
			oDisp.Items.Add(string.Format("Windows: {0}.{1} {2} {3}", oOsVer.Major, oOsVer.Minor, oOsVer.Build, oOsVer.MajorRevision));
			oDisp.Items.Add(".NET CLR: " + Environment.Version.ToString());
			if (bDevEnv)
				oDisp.Items.Add("DevEnv: True");
			if (Debugger.IsAttached)
				oDisp.Items.Add("Debugger.IsAttached: True");
			ShowContextMenu(oDisp);
		}

		#endregion Event handler.


		#endregion Methods
	}
}
