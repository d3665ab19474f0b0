/*
 * Startup and process control for a tray program that acts on one network interface chosen by
 * GUID. Main checks the OS version and parses arguments. It takes named mutexes so the same GUID
 * or settings file is not handled twice, and it loads the main and optional Expert settings. Then
 * it either runs a single command and returns, or builds one of three context menus (GUID
 * selection, Resume tray or OnDemand tray) and enters the message loop. Menu handlers write the
 * shared iReturn, so the last value they store becomes the exit code. bRunAs relaunches the
 * program elevated, rebuilding the command line from the current option flags.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Management;
using System.Net.NetworkInformation;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Reflection;
using Microsoft.Win32;
using System.Drawing;
using System.Runtime.InteropServices;		// DllImport

namespace RestartNet {
	internal static partial class RestartNet {
		internal const string sMyVersion = "1.2.0.0";

		// 終了コード
		private const int ciNoError = 0;				// 正常
		/// <summary>
		/// Exit codes returned by Main. After Application.Run they travel through iReturn.
		/// </summary>
		private const int ciArgError = 1;				// 引数誤り
		private const int ciUacError = 2;				// 昇格エラー
		private const int ciExecuteError = 3;			// 実行エラー
		private const int ciMutexError = 4;				// Mutex エラー
		private const int ciWinVerError = 5;			// Windows バージョンエラー
		private const int ciOtherError = 6;				// その他、予期せぬエラー

		private const int ciRestartLogMax = 16;			// 再起動複数回検出履歴

		private const double cdDelayMax = 12 * 60 * 60;

		/// <summary>
		/// The Update variant adds a right-click line for a title whose value can be refreshed.
		/// Otherwise the two texts are the same.
		/// </summary>
		private const string csTitleTooltip = "左ドラッグ: 移動\r\n中クリック: コピー\r\nシフト+クリック: 閉じる";
		private const string csTitleTooltipUpdate = "左ドラッグ: 移動\r\n右クリック: 値更新\r\n中クリック: コピー\r\nシフト+クリック: 閉じる";
		private const string csLogName = "Application";
		private const string csLogSource = "RestartNet";

		private const double cdHour = 1;							//	Hour を表す double 値
		private static int iMyPid;									//	自プロセスの PID
		/// <summary>
		/// The delay before a command is measured from this time, so time already spent starting up
		/// counts toward iDelay.
		/// </summary>
		private static DateTime dtStart;							//	自プロセスの起動日時

		/// <summary>
		/// Main sets this to ciOtherError just before the message loop. A handler that ends the
		/// loop normally overwrites it.
		/// </summary>
		private static int iReturn;									//	アプリの返却値
		private static NotifyIcon oNotifyIcon;
		internal static CSettings.CMain oStgsMain;					//	オプション設定：大項目
		private static CSettings.CExpert oStgsExpert;				//	オプション設定：小項目

		private static string[] saArg;								//	引数
		private static CManagementClass oCmcMna;					//	MSFT_NetAdapter クラス
		private static CManagementClass oCmcWna;					//	Win32_NetworkAdapter クラス
		private static CManagementClass oCmcWnac;					//	Win32_NetworkAdapterConfiguration クラス
		private static CManagementClass oCmcWnc;					//	Win32_NetworkConnection クラス
		private static CManagementClass oCmcCld;					//	CIM_LogicalDevice クラス
		private static CManagementClass oCmcCnp;					//	CIM_NetworkPort クラス
		private static CManagementClass[] oaCmc;					//	スリープ時にカットオフするもの
		private static CSettings.CMClass[] oaCMClass;				//	ドロップダウンメニュー用

		private static ToolStripMenuItem oProgressInterval;			//	待ち時間表記間隔（小項目）
		private static ToolStripMenuItem oNullText;					//	ヌルに置き換える文字列（小項目）
		private static ToolStripMenuItem oWheelReverse;				//	ホイール回転方向逆転（小項目）
		private static Point oTitleMouseDown;						//	TitleMenuStrip の MouseDown
		private static bool bUpdateEventLog;						//	EventLog 表示画面の再描画
		private static string sBkWorkerError;						//	BackGround Worker のエラーメッセージ

		/// <summary>
		/// Stores the GUID in upper case without braces and keeps the braced form in sIfGuidBra.
		/// For example, "{ab-1}" and "ab-1" both give "AB-1" and "{AB-1}". A null value gives a
		/// null GUID and "{}". The input "{}" passes the length check (2) and gives an empty GUID.
		/// </summary>
		private static string sIfGuid {
			get {
				return _sIfGuid;
			}
			set {
				string sGuid = value == null ? null : value.ToUpper ();
				if (sGuid != null && 1 < sGuid.Length && sGuid [0] == '{' && sGuid [sGuid.Length - 1] == '}') {
					sIfGuidBra = sGuid;
					_sIfGuid = sGuid.Substring (1, sGuid.Length - 2);
				} else {
					_sIfGuid = sGuid;
					sIfGuidBra = "{" + sGuid + "}";
				}
			}
		}

		/// <summary>エントリーポイント</summary>
		[STAThread]
		private static int Main (string[] args) {
			// 自プロセスの情報を取得
			Process oPrcs = Process.GetCurrentProcess ();
			// Only the PID and start time are needed, so the Process object is disposed right
			// after reading them.
			iMyPid = oPrcs.Id;
			dtStart = oPrcs.StartTime;
			oPrcs.Dispose ();

			// Windows バージョン
			if (oOsVer.Major <= 6) {
				// The outer test lets any major version above 6 pass. Within major 6 only minor 2
				// or higher passes. So 6.1 exits with ciWinVerError, while 6.2 and 10.0 continue.
				if (oOsVer.Major < 6 || oOsVer.Minor < 2) {
					if (!bNoMessage) {
						eShowMsg ("残念ですが " + sMyName + " は Windows 8 以降でないと\r\n\"MSFT_NetAdapter\" が使えないので実行できません。");
					}
					return ciWinVerError;
				}
			}

			// イベントログ・ソース
			try {
				// If the check throws, bLogSource keeps its previous value and startup continues.
				bLogSource = EventLog.SourceExists (csLogSource);
			} catch {		// Security exception がスローされた場合を想定
			}

			// 引数
			saArg = args;
			if (!bReadArgs (saArg)) {
				return ciArgError;
			}

			// OnDemand anyway
			if (eCommand == ECommand.None) {
				// With no command given, the program runs in OnDemand mode.
				bOnDemand = true;
			}
			// Expert settings are only kept for OnDemand. Any other mode clears bExpert.
			if (bOnDemand && bExpert) {
			} else {
				bExpert = false;
			}
			// True when output can go anywhere, either the log or a message box. Callers test it
			// before LogAndShowMsg.
			bLogOrMsg = bLog | !bNoMessage;

			// 指定された GUID の Resume は一つだけ実行する
			if (eCommand == ECommand.Resume && sIfGuid != null) {
				// Takes a mutex named after the product and GUID. A nonzero result means another
				// Resume already holds it, or the mutex failed.
				iReturn = iResumeRunningSameGuid ();
				if (iReturn != 0) {
					return iReturn;
				}
			}

			// イベントログ・ソースの設定。他の処理とは独立
			if (eCommand == ECommand.Source) {
				// The Source command only creates or deletes the event log source and exits
				// without loading settings.
				if (!bEventLogSource ()) {
					return ciOtherError;
				}
				return ciNoError;
			}

			// 親終了待ち
			if (iParent != 0) {
				// Waits up to 30 seconds for the parent process to end. The result is ignored, so
				// startup goes on even after a timeout.
				bWaitProcessTerminate (iParent, 30);
			}

			bool bUpdateMain = false;
			bool bUpdateExpert = false;
			// && binds tighter than ||. Settings are loaded for OnDemand, for Resume, or for any
			// command that still needs a GUID to be picked from the menu.
			if (bOnDemand || eCommand == ECommand.Resume || eCommand != ECommand.None && sIfGuid == null) {
				// オプション設定
				CSettings.CMain.sPath = sStgsPath (sStgsNum);
				if (bOnDemand) {
					// 指定された設定ファイルを開く重複 OnDemand を実行しているかどうかを調べる
					iReturn = iRunningSameStgs (Path.GetFileNameWithoutExtension (CSettings.CMain.sPath));
					// iRunningSameStgs returns -1 to mean continue. Any value of 0 or more is the
					// exit code.
					if (0 <= iReturn) {
						return iReturn;
					}
				}
				oStgsMain = (CSettings.CMain)CSettings.Load (CSettings.CMain.sPath, typeof (CSettings.CMain));
				// The Expert file shares the number suffix of the main file, with an "E" prefix.
				CSettings.CExpert.sPath = sStgsPath ("E" + sStgsNum);
				if (bExpert) {
					oStgsExpert = (CSettings.CExpert)CSettings.Load (CSettings.CExpert.sPath, typeof (CSettings.CExpert));
				}
				// A settings object that failed to load (null) never counts as a version mismatch.
				bUpdateMain = oStgsMain != null && oStgsMain.sMyVersion != sMyVersion;
				bUpdateExpert = oStgsExpert != null && oStgsExpert.sMyVersion != sMyVersion;

				if ((bUpdateMain | bUpdateExpert)) {
					string sMes = bUpdateMain & bUpdateExpert ? "主・Expert共" : bUpdateMain ? "主" : "Expert";
					DialogResult oDr = eShowMsg (sMes + "設定ファイルのバージョンが異なります。\r\n問題発生の恐れがあるので初期化することを勧めます。\r\n\r\n初期化しますか。\r\n\r\n［はい(Y)］初期化して再起動\r\n［いいえ(N)］このまま継続\r\n［キャンセル］中止して終了", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
					// Yes restarts with the chosen files reset. No continues with the files as
					// they are. Cancel or a closed dialog exits with ciNoError.
					switch (oDr) {
					case DialogResult.Yes:
						if (!bRestartApplicatin (bUpdateMain, bUpdateExpert)) {
							return ciOtherError;
						}
						return ciNoError;
					case DialogResult.No:
						break;
					default:
						return ciNoError;
					}
					if (bLog) {
						WriteLog (sMes + "設定ファイルバージョン不一致で強制実行。\r\n" +
							"主: " + oStgsMain.sMyVersion + (oStgsExpert == null ? null : ", Exert: " + oStgsExpert.sMyVersion) + ", Exe: " + sMyVersion);
					}
				}
			}

			InitAndFillSettings ();
			// Set after InitAndFillSettings, so the version-mismatch result replaces whatever
			// bModified it left.
			oStgsMain.bModified = bUpdateMain;
			if (bExpert) {
				oStgsExpert.bModified = bUpdateExpert;
			}
			// The settings number and the administrator marker are appended to the title used by
			// menus and the tray tooltip.
			if (sStgsNum != "" && CSettings.CMain.sPath != null) {
				sTitleTail += " " + sStgsNum;
			}
			if (bAdministrator) {
				sTitleTail += " " + oStgsMain.sAdministrator;
			}

			Application.ApplicationExit += new EventHandler (ApplicationExit);
			SystemEvents.SessionEnding += new SessionEndingEventHandler (SessionEnding);

			// オプションが GUID の場合は、メニューを表示しない
			if (sIfGuid != null && eCommand != ECommand.None && eCommand != ECommand.Resume) {
				// For Restart, the network state is captured before the delay sleep, then passed
				// to bExecuteCommand.
				ENetState eState = eCommand == ECommand.Restart ? eNetState () : ENetState.Any;

				// 経過時間を考慮しつつ指定時間経過するまでスリープ
				// 起動の際は、経過時間を考慮していないので注意
				int iSleep = (int)(dtStart.AddMilliseconds (iDelay) - DateTime.Now).TotalMilliseconds;
				if (0 < iSleep) {
					Thread.Sleep (iSleep);
				}

				iReturn = bExecuteCommand (eCommand, sIfGuidBra, sIfDescription, eState) ? ciNoError : ciExecuteError;
				// Clearing the command means an OnDemand session that follows starts with no
				// pending command. Without OnDemand, the result is returned here.
				eCommand = ECommand.None;
				if (!bOnDemand) {
					return iReturn;
				}
			}

			// メニュー表示
			if (bOnDemand) {
				SetupOndemand ();
			} else if (sIfGuid == null) {
				ShowGuidSelect ();
			} else {
				SetupResume ();
			}
			iReturn = ciOtherError;
			Application.Run ();			// アプリの実行
			return iReturn;
		}

		/// <summary>同一 Resume の実行中チェック</summary>
		private static int iResumeRunningSameGuid () {
			string sError;
			bool bSkipProcessing = bAlreadyRunning (Application.ProductName + sIfGuid, out sError);
			if (sError != null) {
				if (!bNoMessage) {
					eShowMsg (sError);
				}
				return ciMutexError;
			}
			if (bSkipProcessing) {
				if (bLogOrMsg) {
					LogAndShowMsg ("既に同じ GUID で Resume 実行中です。\r\nGUID: " + sIfGuid);
				}
				return ciMutexError;
			}
			return ciNoError;
		}

		/// <summary>同一設定ファイルで OnDemand 実行中かどうかを確認</summary>
		private static int iRunningSameStgs (string sResource) {
			string sError;
			bool bSkipProcessing = bAlreadyRunning (sResource, out sError);
			if (sError != null) {
				if (!bNoMessage) {
					eShowMsg (sError);
				}
				return ciMutexError;
			}
			if (bSkipProcessing) {
				if (bNoMessage) {
					return ciMutexError;
				}
				string sStgsName = "同一設定ファイル" + (sStgsNum == "" ? "" : " " + sStgsNum + " ");
				DialogResult oDr = eShowMsg ("注意： " + sStgsName + "で既に OnDemand 実行中です。\r\n設定変更があるとファイルの内容は最後に終了した方になります。\r\n" + (sStgsNum == "" ? "参考： -0 など -N オプションで設定ファイルを指定できます。\r\n" : "") + "\r\nこのまま継続しますか。", MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
				if (oDr != DialogResult.OK) {
					return ciNoError;
				}
				if (bLog) {
					WriteLog (sStgsName + "で OnDemand 実行。");
				}
			}
			return -1;
		}

		/// <summary>同一名称の Mutex を取得</summary>
		/// <returns>true : Mutexの取得に失敗。カーネルオブジェクトが存在した場合など。false: 取得できた。</returns>
		private static bool bAlreadyRunning (string sMutexName, out string sError) {
			bool bAlready = true;
			try {
				oMutex = new Mutex (false, sMutexName);
			} catch (Exception e) {
				sError = "Mutex(\"" + sMutexName + "\") を取得できません。\r\n" + e.Message;
				if (bLog) {
					WriteLog (sError);
				}
				return bAlready;
			}
			bAlready = !oMutex.WaitOne (0, false);
			if (bAlready) {
				oMutex.Close ();
				oMutex = null;
			}
			sError = null;
			return bAlready;
		}

		/// <summary>指定された時間待つ。指定時間経過して終了していない場合は false を返す</summary>
		private static bool bWaitProcessTerminate (int iPid, double dTimeoutSec) {
			Process oPrcs = null;
			try {
				oPrcs = Process.GetProcessById (iPid);
			} catch {
			}
			if (oPrcs == null) {
				return true;
			}

			DateTime dtEnd = DateTime.Now.AddSeconds (dTimeoutSec);
			bool bTimeout = false;
			bool bExited = false;
			do {
				Thread.Sleep (50);
				try {
					bExited = oPrcs.HasExited;
				} catch {
					bExited = true;
				}
			} while (!bExited && DateTime.Now <= dtEnd);

			if (!bExited) {
				if (bLogOrMsg) {
					LogAndShowMsg (string.Format ("指定されたプロセスが終了しません。\r\nPID: {0}、待ち時間: {1} 秒", iPid, dTimeoutSec));
				}
				bTimeout = true;
			}
			oPrcs.Dispose ();
			return !bTimeout;
		}

		/// <summary>UAC ダイアログ経由で Restart/Reset を実行する。ダイアログキャンセルの場合は false を返す</summary>
		private static bool bRunAs (ECommand eCmd, string sGuid) {
			// With bElevateEachTime, the elevated child only runs the command and this instance
			// stays. Otherwise the child takes over with -on and -wait, and this instance exits.
			bool bElevate = oStgsMain.bElevateEachTime;
			ProcessStartInfo oPsi = new ProcessStartInfo ();
			oPsi.FileName = sMyPath;
			List <string> loArg = new List <string> ();
			if (eCmd != ECommand.None) {
				// Resume becomes "rs". Any other command becomes its first two letters in lower
				// case, for example Enable becomes "en".
				loArg.Add (eCmd == ECommand.Resume ? "rs" : eCmd.ToString ().Substring (0, 2).ToLower ());
			}
			if (!bElevate && bOnDemand) {
				loArg.Add ("-on");
			}
			if (bIfDisconnected) {
				loArg.Add ("-if");
			}
			if (bIfUnknownDhcp) {
				loArg.Add ("-id");
			}
			if (bIfNotInet) {
				loArg.Add ("-in");
			}
			if (bErrorExit) {
				loArg.Add ("-er");
			}
			if (eCmd == ECommand.Resume && 0 < iDelay) {
				loArg.Add ("-de " + sDelay);
			}
			if (bNoMessage) {
				loArg.Add ("-nm");
			}
			if (bAcknowledge) {
				loArg.Add ("-ac");
			}
			if (bExpert) {
				loArg.Add ("-ex");
			}
			if (bNotElevate) {
				loArg.Add ("-ne");
			}
			if (sStgsNum.Length != 0) {
				loArg.Add ("-" + sStgsNum);
			}
			if (bLog) {
				loArg.Add ("-lo");
			}
			if (!bElevate) {
				// Passes this PID so the elevated copy can wait for this process to end before
				// taking over.
				loArg.Add ("-wait " + iMyPid);
			}
			if (eCmd != ECommand.None && sGuid != null && 0 < sGuid.Length) {
				loArg.Add (sGuid);
			}
			oPsi.Arguments = string.Join (" ", loArg.ToArray ());
			// The "RunAs" verb asks the shell to start the process elevated, which shows the UAC
			// prompt.
			oPsi.Verb = "RunAs";
			Process oPcssSub;
			try {
				oPcssSub = Process.Start (oPsi);
			} catch (Exception e) {
				// Native error 1223 is the user cancelling the UAC prompt. It is only logged, and
				// the method returns true. Any other start failure returns false.
				if (e is System.ComponentModel.Win32Exception && ((System.ComponentModel.Win32Exception)e).NativeErrorCode == 1223) {
					if (bLog) {
						WriteLog ("管理者権限への昇格は取り消されました。");
					}
					return true;
				}
				if (bLogOrMsg) {
					LogAndShowMsg ("管理者権限で起動できません。\r\n" + e.Message);
				}
				return false;
			}
			oPcssSub.Dispose ();
			if (bLog) {
				// saCommand is indexed by the ECommand value, so its order must follow the enum.
				WriteLog ((bElevate ? "管理者権限で" + saCommand [(int)eCmd] + "するプロセスを起動しました。" : "管理者権限へ昇格しました。") + "\r\n" + oPsi.Arguments);
			}
			if (!bElevate) {
				Application.Exit ();
			}
			return true;
		}

		/// <summary>インターフェースの GUID を選択させるメニューを表示する</summary>
		private static void ShowGuidSelect () {
			// The menu is built once. When it is shown again, every item after the title at index
			// 0 is disposed and the list is rebuilt.
			if (oMenuIf == null) {
				oMenuIf = new ContextMenuStrip ();
				oMenuIf.ShowImageMargin = false;
				oMenuIf.ShowCheckMargin = false;
				oMenuIf.ItemClicked += new ToolStripItemClickedEventHandler (oMenuGuidSelectClicked);
				// Closing for these reasons is cancelled in ContextMenuClosing. The menu then
				// stays open until a handler calls Close.
				dcCMenuCancel.Add (oMenuIf, new ToolStripDropDownCloseReason [] {
					ToolStripDropDownCloseReason.AppClicked, ToolStripDropDownCloseReason.AppFocusChange,
					ToolStripDropDownCloseReason.ItemClicked, ToolStripDropDownCloseReason.Keyboard
				});
				oMenuIf.Closing += ContextMenuClosing;
				oMenuIf.PreviewKeyDown += new PreviewKeyDownEventHandler (DropDownMenuPreviewKeyDown);
				oMenuIf.Text = sMyName + " 対象ネットワーク選択";

				// タイトル
				ToolStripItem oTsi;
				oTsi = oMenuIf.Items.Add (eCommand == ECommand.None ? "" : eCommand.ToString () + " 対象ネットワーク選択");
				oTsi.Tag = false;
				SetMenuTitle (oTsi, false);

			} else {
				for (int i = oMenuIf.Items.Count - 1; 0 < i; i--) {
					MenuDisposeItems (oMenuIf.Items [i]);
				}
			}

			// 説明
			string sIdName = oStgsMain.bGuidSelectSingle ? "（凡例）MediaConnectState GUID " + oStgsMain.sIdentifier :
				"（凡例）" + oStgsMain.sIdentifier + "\r\n　　　　　MediaConnectState GUID";
			// Placeholders are {0} description, {1} MediaConnectState, {2} GUID and {3} shortcut.
			// Single-line mode gives "state GUID description(&k)". The other mode puts the
			// description on its own line.
			string sText = oStgsMain.bGuidSelectSingle ? "{1} {2} {0}(&{3})" : "{0}\r\n{1} {2}(&{3})";
			ToolStripItem oTs;
			oTs = oMenuIf.Items.Add (sIdName);
			oMenuIf.Items.Add (new ToolStripSeparator ());

			int iNo = 0;
			foreach (KeyValuePair <string, CSettings.CInterface> oKvp in oStgsMain.dcInterface) {
				CSettings.CInterface oIf = oKvp.Value;
				// Only interfaces flagged with EState.Exist are listed.
				if ((oIf.eState & EState.Exist) != 0) {
					string sGuid = oKvp.Key;
					string sDescription = oIf.sId;
					if (sDescription == null) {
						sDescription = "";
					}
					int iMediaConnectState = oIf.iMediaConnectState;

					oTs = oMenuIf.Items.Add (string.Format (sText, sDescription, iMediaConnectState, sGuid, cSc (iNo++)));
					List <String> lsText = new List <string> ();
					// A disabled interface is greyed out unless the command is Enable. Either way
					// it gets a tooltip entry.
					if (!oIf.bEnabled) {
						if (eCommand != ECommand.Enable) {
							oTs.Enabled = false;		//	表示更新の際はレアケース
						}
						lsText.Add ("無効");
					}
					// The range check keeps an unexpected state value from indexing past
					// saMediaConnectState.
					if (0 <= iMediaConnectState && iMediaConnectState < saMediaConnectState.Length) {
						lsText.Add (saMediaConnectState [iMediaConnectState]);
					}
					if (oIf.sIPAddress != null) {
						lsText.Add (oIf.sIPAddress);
					}
					if (0 < lsText.Count) {
						oTs.ToolTipText = string.Join (", ", lsText.ToArray ());
					}
					// The Tag carries the GUID and description to oMenuGuidSelectClicked. Items
					// without a string[] Tag are not treated as a choice.
					oTs.Tag = new string [] { sGuid, sDescription };
				}
			}
			oMenuIf.Items.Add (new ToolStripSeparator ());

			// 更新とキャンセル
			oTs = oMenuIf.Items.Add ("表示更新(&R)");
			oTs = oMenuIf.Items.Add ("キャンセル(&C)");

			// The wait window is closed before the menu appears, so the two are not shown
			// together.
			CWait.Close ();
			ShowContextMenu (oMenuIf);
			oMenuIf.Focus ();
		}

		/// <summary>
		/// Cancels closing for any reason registered for this menu in dcCMenuCancel. Until
		/// dtCMenuCancel it also cancels every reason except CloseCalled. An explicit Close() can
		/// always close the menu.
		/// </summary>
		internal static void ContextMenuClosing (object sender, ToolStripDropDownClosingEventArgs e) {
			ToolStripDropDownCloseReason[] eCloseReason;
			if (dcCMenuCancel.TryGetValue ((ContextMenuStrip)sender, out eCloseReason)) {
				foreach (ToolStripDropDownCloseReason eRs in eCloseReason) {
					if (eRs == e.CloseReason) {
						e.Cancel = true;
						break;
					}
				}
			}
			if (!e.Cancel && e.CloseReason != ToolStripDropDownCloseReason.CloseCalled && DateTime.Now < dtCMenuCancel) {
				e.Cancel = true;
			}
		}

		/// <summary>インターフェース GUID 選択メニューの ItemClicked</summary>
		private static void oMenuGuidSelectClicked (object sender, ToolStripItemClickedEventArgs e) {
			// Items are told apart by their display text, so these strings must match the ones
			// added in ShowGuidSelect.
			string sName = e.ClickedItem.Text;
			if (sName == "表示更新(&R)") {
				oMenuIf.Close ();
				CWait.Show ("準備中です。\r\nお待ちください。", 0);
				UpdateInterface (); 		// 表示用リストを更新する。ユーザーは予め Resume を無効にしておくこと
				ShowGuidSelect ();
				return;
			}
			if (sName == "キャンセル(&C)") {
				oMenuIf.Close ();
				Application.Exit ();
				iReturn = ciNoError;
				return;
			}
			// Clicking the legend toggles between one-line and two-line layout. The change is
			// saved as a settings modification, and the menu is rebuilt.
			if (sName.StartsWith ("（凡例")) {
				oMenuIf.Close ();
				oStgsMain.bGuidSelectSingle = !oStgsMain.bGuidSelectSingle;
				oStgsMain.bModified = true;
				ShowGuidSelect ();
				return;
			}

			// GUID が選択された
			if (e.ClickedItem.Tag is string[]) {
				string[] sIfInfo = (string[])e.ClickedItem.Tag;
				oMenuIf.Close ();
				// Assigning through the property normalises case and braces before the GUID is
				// copied to the clipboard.
				sIfGuid = sIfInfo[0];
				ClipboardWrite (sIfGuid);
				sIfDescription = sIfInfo [1];
				if (eCommand == ECommand.Resume) {
					// For Resume, a free mutex switches this process to the Resume tray and the
					// loop keeps running. A taken mutex stores the error and exits.
					int iRet = iResumeRunningSameGuid ();
					if (iRet == ciNoError) {
						SetupResume ();
						return;
					}
					iReturn = iRet;
				} else {
					// 経過時間を考慮しつつ指定時間経過するまでスリープ
					// 起動の際は、経過時間を考慮していないので注意
					int iSleep = (int)(dtStart.AddMilliseconds (iDelay) - DateTime.Now).TotalMilliseconds;
					if (0 < iSleep) {
						Thread.Sleep (iSleep);
					}
					ENetState eState;
					if (eCommand == ECommand.Restart) {
						eState = eNetState ();
					} else {
						eState = ENetState.Any;
					}
					iReturn = bExecuteCommand (eCommand, sIfGuidBra, sIfDescription, eState) ? ciNoError : ciExecuteError;
				}
				Application.Exit ();
			}
		}

		/// <summary>イベントログ・ソースを作成する</summary>
		private static bool bEventLogSource () {
			// Acts as a toggle: an existing source is deleted, and a missing one is created in the
			// Application log.
			string sAction = bLogSource ? "削除" : "作成";
			string sText = string.Format ("イベントログ・ソース {0} を{1}します。", csLogSource, sAction);
			bool b = false;
			if (bNoMessage || eShowMsg (sText, MessageBoxButtons.OKCancel, MessageBoxIcon.Information) == DialogResult.OK) {
				try {
					if (bLogSource) {
						EventLog.DeleteEventSource (csLogSource);
					} else {
						EventLog.CreateEventSource (csLogSource, csLogName);
					}
					b = true;
				} catch (Exception exception) {
					if (bLogOrMsg) {
						LogAndShowMsg (string.Format ("イベントログ・ソース {0} を{1}できません。\r\n{2}", csLogSource, sAction, exception.Message));
					}
				}
			}
			return b;
		}

		/// <summary>クリップボードへの書き込み</summary>
		private static void ClipboardWrite (string sText) {
			// A clipboard failure is reported but not thrown, so choosing a GUID still goes on.
			try {
				Clipboard.SetText (sText);
			} catch (Exception e) {
				if (bLogOrMsg) {
					LogAndShowMsg ("クリップボードにコピーできません。\r\n" + e.Message);
				}
			}
		}

		/// <summary>Resume の実行環境設定</summary>
		private static void SetupResume () {
			// Power mode changes drive Resume. The menu only blocks closing on ItemClicked, so its
			// click handler decides when it closes.
			SystemEvents.PowerModeChanged += new PowerModeChangedEventHandler (PowerModeChanged);
			oMenu = new ContextMenuStrip ();
			oMenu.ShowImageMargin = false;
			oMenu.ShowCheckMargin = false;
			oMenu.ItemClicked += new ToolStripItemClickedEventHandler (oMenuResumeClicked);
			oMenu.Closing += ContextMenuClosing;
			oMenu.PreviewKeyDown += new PreviewKeyDownEventHandler (DropDownMenuPreviewKeyDown);
			dcCMenuCancel.Add (oMenu, new ToolStripDropDownCloseReason [] { ToolStripDropDownCloseReason.ItemClicked });

			// 復帰メニュー
			ToolStripItem oTsi = oMenu.Items.Add ("Resume" + sTitleTail);
			SetMenuTitle (oTsi, false);
			oMenu.Items.Add ("直ぐに強制的に実行(&R)");
			oMenu.Items.Add ("ネットワーク情報を表示(&S)");
			oMenu.Items.Add ("設定を表示(&C)");
			oMenu.Items.Add ("履歴を表示(&L)");
			if (bLogSource) {
				oTsi = oMenu.Items.Add ("イベントログを表示(&G)");
				// The Tag pairs the menu action with a flag. The item also gets its own MouseUp
				// handler.
				oTsi.Tag = new object [] { EMenu.ShowEventLog, false };
				oTsi.MouseUp += new MouseEventHandler (oMenuItemMouseUp);
			}
			oMenu.Items.Add (new ToolStripSeparator ());

			// ヘルプメニュー
			AddHelpMenu (oMenuResumeClicked);

			// 終了
			oMenu.Items.Add ("終了(&X)");

			SetNotifyIcon (eCommand.ToString ());

			if (loLog == null) {
				loLog = new List <CResumeLog> ();
			}
		}

		/// <summary>OnDemand の実行環境設定</summary>
		private static void SetupOndemand () {
			// The menu and its handlers are created once. "Dummy" keeps the item list from being
			// empty.
			if (oMenu == null) {
				oMenu = new ContextMenuStrip ();
				oMenu.ShowImageMargin = false;
				oMenu.Closing += ContextMenuClosing;
				dcCMenuCancel.Add (oMenu, new ToolStripDropDownCloseReason [] { ToolStripDropDownCloseReason.ItemClicked });
				oMenu.Opening += new System.ComponentModel.CancelEventHandler (oMenuOndemandOpening);
				oMenu.Opened += ContextMenuOpened;
				oMenu.ItemClicked += new ToolStripItemClickedEventHandler (oMenuOndemandClicked);
				oMenu.PreviewKeyDown += new PreviewKeyDownEventHandler (DropDownMenuPreviewKeyDown);
				oMenu.Items.Add ("Dummy");
			}
			// When bMakeMenuAtTime is set, the items are not built here.
			if (!oStgsMain.bMakeMenuAtTime) {
				MenuOndemandNormal (false);
				MenuOndemandSetting ();
			}
			SetNotifyIcon ("OnDemand");
			DDMSWheelHandler.Enabled = true;
		}

		private static void ContextMenuOpened (object sender, EventArgs e) {
			// Places the menu to the left of the cursor, half of the first item's height lower,
			// then clamps it to the working area. Example: cursor (1900, 1050) with a 300×400 menu
			// and a 22-pixel item gives (1600, 1061). With a bottom edge of 1040, Y becomes 640.
			Point oP = Control.MousePosition;
			ContextMenuStrip oCms = (ContextMenuStrip)sender;
			oP.Offset (-oCms.Width, oCms.Items [0].Height / 2);
			Rectangle oR = Screen.FromPoint (oP).WorkingArea;
			if (oP.X < 0) {
				oP.X = 0;
			} else if (oP.X + oCms.Width > oR.Right) {
				oP.X = oR.Right - oCms.Width;
			}
			if (oP.Y < 0) {
				oP.Y = 0;
			} else if (oP.Y + oCms.Height > oR.Bottom) {
				oP.Y = oR.Bottom - oCms.Height;
			}
			oMenu.SetBounds (oP.X, oP.Y, 0, 0, BoundsSpecified.Location);
		}

		/// <summary>NotifyIcon の設定</summary>
		private static void SetNotifyIcon (string sId) {
			oNotifyIcon = new NotifyIcon ();
			string sProduct = Application.ProductName;
			string sFolder = Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.ApplicationData), sProduct);
			Icon oIcon = null;
			string[] saIconFile;
			if (bAdministrator) {
				// Icon files are searched in AppData\<product> from most to least specific. For
				// example, an administrator run with settings "2" tries sIdA2, productA2, sIdA and
				// productA before the names without "A". The exe's own icon is the last fallback.
				saIconFile = (sStgsNum != "") ?
					new string[] { sId + "A" + sStgsNum, sProduct + "A" + sStgsNum, sId + "A", sProduct + "A", sId + sStgsNum, sProduct + sStgsNum, sId, sProduct } :
					new string[] { sId + "A", sProduct + "A", sId, sProduct };
			} else {
				saIconFile = (sStgsNum != "") ? new string[] { sId + sStgsNum, sProduct + sStgsNum, sId, sProduct } : new string[] { sId, sProduct };
			}

			// アイコンの設定
			foreach (string sIconFile in saIconFile) {
				oIcon = oReadIconFile (Path.Combine (sFolder, sIconFile + ".ico"));
				if (oIcon != null) {
					break;
				}
			}
			if (oIcon == null) {
				oIcon = Icon.ExtractAssociatedIcon (sMyPath);		// オーバーロード引数は自分の exe のパス
			}

			oNotifyIcon.Icon = oIcon;			// タスクトレイに置くアイコン
			oNotifyIcon.Text = string.Format ("{0} {1}\r\n{2}{3}", sMyName, sMyVersion, sId, sTitleTail != null ? sTitleTail : "");
			oNotifyIcon.ContextMenuStrip = oMenu;
			try {
				// Binds NotifyIcon's non-public ShowContextMenu through reflection so a mouse-up
				// handler can open the menu. If this fails, only the standard right-click opening
				// works.
				NotifyIconShowContextMenu = (Action<NotifyIcon>)Delegate.CreateDelegate (typeof (Action<NotifyIcon>), typeof (NotifyIcon).GetMethod ("ShowContextMenu", BindingFlags.Instance | BindingFlags.NonPublic));
			} catch (Exception e) {
				if (!bNoMessage && bDevEnv || bLog) {
					string sError = "ContextMenuStrip での右クリックのみ有効です。\r\nSetNotifyIcon(): NotifyIconShowContextMenu の設定で例外検出。\r\n" + e.Message;
					if (bLog) {
						WriteLog (sError);
					}
					if (!bNoMessage && bDevEnv) {
						eShowMsg (sError);
					}
				}
			}
			if (NotifyIconShowContextMenu != null) {
				oNotifyIcon.MouseUp += new MouseEventHandler (oNotifyIconMouseUp);
			}
			oNotifyIcon.Visible = true;			// タスクトレイに置くか
		}

		private static Icon oReadIconFile (string sPath) {
			Icon oIcon = null;
			// A missing file returns null quietly. An unreadable file is reported and also returns
			// null, so the search moves on to the next name.
			if (File.Exists (sPath)) {
				try {
					oIcon = new Icon (sPath, 16, 16);
				} catch (Exception e) {
					oIcon = null;
					if (bLogOrMsg) {
						LogAndShowMsg ("アイコンを読み取れません。\r\n" + sPath + "\r\n" + e.Message);
					}
				}
			}
			return oIcon;
		}

		/// <summary>セッションエンドの処理</summary>
		private static void SessionEnding (object sender, SessionEndingEventArgs e) {
			bSessionEnding = true;
			if (bLog) {
				string sReason;
				switch (e.Reason) {
				case SessionEndReasons.Logoff:
					sReason = "ログオフ";
					break;
				case SessionEndReasons.SystemShutdown:
					sReason = "シャットダウン";
					break;
				default:
					// Reasons other than logoff and shutdown are logged under their enum name.
					sReason = e.Reason.ToString () + " ";
					break;
				}
				string sRunAs = null;
				if (bOnDemand) {
					sRunAs = "OnDemand" + sTitleTail + ", 設定更新: " + (oStgsMain.bModified ? "有" : "無") + (bExpert ? ", E" + (oStgsExpert.bModified ? "有" : "無") : null);
				} else if (eCommand == ECommand.Resume) {
					sRunAs = "Resume" + sTitleTail + ", GUID: " + sIfGuid;
				}
				// The log line names the reason, the mode with its settings or GUID, the PID and
				// the start time.
				sRunAs = string.Format ("{0}により終了します。\r\n{1}\r\npid: {2}, {3:yyyy/MM/dd (ddd) HH:mm:ss} 起動", sReason, sRunAs, iMyPid, dtStart);
				WriteLog (sRunAs);
			}
			// Logs the reason and then ends the message loop through Application.Exit; the session
			// is not held back.
			e.Cancel = false;
			Application.Exit ();
		}
	}
}
