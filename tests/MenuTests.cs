/*
 * Drives RestartNet's menus through its own private handlers, which the H helper calls by name,
 * clicks and reads back. Most tests first write a repository of three adapters, the third
 * disabled, and some delete the settings files; then they start the program in a mode, build a
 * menu and check item texts, enabled and checked states, adapter status, settings, the clipboard
 * or window positions. State is shared through H.oStgs, H.oMenu, H.oDisp, the static
 * DDMSWheelHandler values, the clipboard and the settings files on disk, so a test that changes
 * these resets them before it ends.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.WindowsAPICodePack.Net;
using RestartNet;
using Xunit;

namespace Tests {
	/// <summary>The menus of J3, J4, J6, J7, J8, J11, J12, J13 and J15, through the program's own handlers.</summary>
	public class MenuTests {
		[Fact]
		public void J3_SelectionMenuListsAdaptersAndRunsTheChosenOne () {
			H.WriteRepo (H.Three ());
			H.DeleteSettings ();
			H.Start ("Disable");
			H.Call ("ShowGuidSelect");
			ContextMenuStrip oMenuIf = (ContextMenuStrip)H.Get ("oMenuIf");
			// Only adapter entries carry a string[] tag, whose first element is the adapter's
			// GUID, so this filter drops the other items of the menu.
			ToolStripItem[] oaNet = oMenuIf.Items.Cast<ToolStripItem> ().Where (o => o.Tag is string[]).ToArray ();
			// Each entry shows the description, a line break, a number and the GUID, then an
			// access key that counts from 0 in list order.
			Assert.Equal (new[] { "Wired One\r\n1 " + H.G1 + "(&0)", "Wireless Two\r\n2 " + H.G2 + "(&1)", "Disabled Three\r\n2 " + H.G3 + "(&2)" }, oaNet.Select (o => o.Text));
			Assert.Equal (new[] { true, true, false }, oaNet.Select (o => o.Enabled));
			Assert.Equal ("接続, 192.0.2.10", oaNet [0].ToolTipText);
			Assert.Equal ("無効, 切断", oaNet [2].ToolTipText);

			// Clicking the item labelled （凡例） sets bGuidSelectSingle and marks the settings
			// modified, and the entries are then drawn on one line as number, GUID, description
			// and access key.
			H.Click ("oMenuGuidSelectClicked", H.Item (oMenuIf.Items, "（凡例）"));
			Assert.True (H.oStgs.bGuidSelectSingle && H.oStgs.bModified);
			ToolStripItem oWireless = oMenuIf.Items.Cast<ToolStripItem> ().First (o => o.Tag is string[] && ((string[])o.Tag) [0] == H.G2);
			Assert.Equal ("2 " + H.G2 + " Wireless Two(&1)", oWireless.Text);

			// Choosing Wireless Two runs Disable on it alone: G2 ends in Error while G1 stays OK,
			// its GUID without braces lands on the clipboard, and iReturn stays 0.
			H.Click ("oMenuGuidSelectClicked", oWireless);
			Assert.Equal ("Error", H.Status (H.G2));
			Assert.Equal ("OK", H.Status (H.G1));
			Assert.Equal (H.G2.Trim ('{', '}'), Clipboard.GetText ());
			Assert.Equal (0, H.Get ("iReturn"));
		}

		[Fact]
		public void J3_EnableOffersTheDisabledAdapter () {
			H.WriteRepo (H.Three ());
			H.Start ("Enable");
			H.Call ("ShowGuidSelect");
			ContextMenuStrip oMenuIf = (ContextMenuStrip)H.Get ("oMenuIf");
			// In Enable mode the disabled third adapter is offered too, so every entry is enabled.
			Assert.True (oMenuIf.Items.Cast<ToolStripItem> ().Where (o => o.Tag is string[]).All (o => o.Enabled));
		}

		[Fact]
		public void J4_ResumeMenuRestartsNowAndKeepsTheHistory () {
			H.WriteRepo (H.Three ());
			H.Start ("Resume", H.G1);
			H.Call ("SetupResume");
			// The empty string is the separator between the commands and the help and exit items.
			Assert.Equal (new[] { "Resume", "直ぐに強制的に実行(&R)", "ネットワーク情報を表示(&S)", "設定を表示(&C)", "履歴を表示(&L)", "", "ヘルプ(&H)", "終了(&X)" }, H.Texts (H.oMenu.Items));

			H.Click ("oMenuResumeClicked", H.Item (H.oMenu.Items, "直ぐに強制的に実行"));
			// A forced restart leaves G1's MediaConnectState at 2 in the repository, which the
			// network view below reports as 切断.
			Assert.Equal ("2", H.Repo ("MSFT_NetAdapter", "InterfaceGuid", H.G1, "MediaConnectState"));
			Assert.Equal ("OK", H.Status (H.G1));

			H.Click ("oMenuResumeClicked", H.Item (H.oMenu.Items, "履歴を表示"));
			string[] saLog = H.Texts (H.oDisp.Items);
			// The history header counts restarts and requests, both 1 after one successful run,
			// and the whole view is four lines.
			Assert.EndsWith ("再起動 1 / 実行要求 1", saLog [1]);
			Assert.Equal (4, saLog.Length);
			Assert.EndsWith (" 未採取 成功", saLog [3]);

			H.Click ("oMenuResumeClicked", H.Item (H.oMenu.Items, "ネットワーク情報を表示"));
			Assert.Contains ("Enabled: True", H.Texts (H.oDisp.Items));
			Assert.Contains ("MediaConnectState: 2 (切断)", H.Texts (H.oDisp.Items));

			// A restart that fails is kept in the history too.
			H.WriteRepo (H.Three ().Skip (1).ToArray ());
			// The repository now lacks the first adapter, so this forced run on G1 fails: requests
			// go to 2, restarts stay at 1 and the newest line ends in 失敗.
			H.Click ("oMenuResumeClicked", H.Item (H.oMenu.Items, "直ぐに強制的に実行"));
			H.Click ("oMenuResumeClicked", H.Item (H.oMenu.Items, "履歴を表示"));
			saLog = H.Texts (H.oDisp.Items);
			Assert.EndsWith ("再起動 1 / 実行要求 2", saLog [1]);
			Assert.EndsWith (" 未採取 失敗", saLog.Last ());

			// Logoff ends the program and does not hold the session back.
			SessionEndingEventArgs oEnd = new SessionEndingEventArgs (SessionEndReasons.Logoff);
			H.Call ("SessionEnding", null, oEnd);
			// A Logoff must leave Cancel false.
			Assert.False (oEnd.Cancel);
		}

		[Fact]
		public void J6_CommandMenusOfferAdaptersWhoseStateFits () {
			H.WriteRepo (H.Three ());
			H.DeleteSettings ();
			H.Start (bOnDemand: true);
			H.Call ("SetupOndemand");
			// Each command submenu holds one entry per adapter in repository order, and each entry
			// is enabled only if the command fits that adapter's state.
			H.Call ("MenuOndemandNormal", false);
			Func<string, bool[]> baEnabled = s => ((ToolStripMenuItem)H.Item (H.oMenu.Items, s)).DropDownItems.Cast<ToolStripItem> ().Select (o => o.Enabled).ToArray ();
			Assert.Equal (new[] { "Wired One(&0)", "Wireless Two(&1)", "Disabled Three(&2)" }, H.Texts (((ToolStripMenuItem)H.Item (H.oMenu.Items, "再起動する")).DropDownItems));
			Assert.Equal (new[] { true, true, true }, baEnabled ("再起動する"));
			// Enable fits only the disabled third adapter, Disable and Lock only the two enabled
			// ones, and Unlock none, because no adapter is locked.
			Assert.Equal (new[] { false, false, true }, baEnabled ("有効にする"));
			Assert.Equal (new[] { true, true, false }, baEnabled ("無効にする"));
			Assert.Equal (new[] { true, true, false }, baEnabled ("ロックする"));
			Assert.Equal (new[] { false, false, false }, baEnabled ("アンロックする"));

			// ネットワーク接続状況 checks this machine's connectivity flags.
			ConnectivityStates eNow = NetworkListManager.Connectivity;
			foreach (ToolStripMenuItem o in ((ToolStripMenuItem)H.Item (H.oMenu.Items, "ネットワーク接続状況")).DropDownItems) {
				ConnectivityStates e = (ConnectivityStates)o.Tag;
				// A tag of 0 is checked only when the connectivity is 0; any other tag is checked
				// only when all of its flags are set in the current value.
				Assert.Equal (e == 0 ? eNow == 0 : (eNow & e) == e, o.Checked);
			}
			ToolStripMenuItem oInfo = (ToolStripMenuItem)H.Item (((ToolStripMenuItem)H.Item (H.oMenu.Items, "ネットワーク情報(&S)")).DropDownItems, "Wired One");
			Assert.Contains ("DHCPServer: 192.0.2.1", H.Texts (oInfo.DropDownItems));

			// Entry 2 is Disabled Three, so enabling it succeeds.
			H.Click ("oMenuOndemandClicked", ((ToolStripMenuItem)H.Item (H.oMenu.Items, "有効にする")).DropDownItems [2]);
			Assert.Equal ("OK", H.Status (H.G3));

			// bExecuteForce enables every entry whatever the adapter's state, even Unlock.
			H.oStgs.bExecuteForce = true;
			H.Call ("MenuOndemandNormal", false);
			Assert.Equal (new[] { true, true, true }, baEnabled ("アンロックする"));
		}

		[Fact]
		public void J7_SettingsAreChangedSavedAndReadBack () {
			H.WriteRepo (H.Three ());
			H.DeleteSettings ();
			H.Start (bOnDemand: true);
			H.Call ("SetupOndemand");
			H.Call ("MenuOndemandSetting");
			// Building the settings menu does not mark the settings modified; only a click does.
			Assert.False (H.oStgs.bModified);
			H.Click ("oMenuOndemandClicked", H.Item (H.oMenu.Items, "状態に関わらず実行"));
			Assert.True (H.oStgs.bExecuteForce && H.oStgs.bModified);
			ToolStripMenuItem oNetId = (ToolStripMenuItem)H.Item (H.oMenu.Items, "ネットワーク識別");
			Assert.Equal (new[] { "InterfaceGuid(&0)", "InterfaceDescription(&1)", "Name(&2)", "MediaConnectState(&3)", "AdminLocked(&4)", "NetworkAddresses(&5)", "PNPDeviceID(&6)" }, H.Texts (oNetId.DropDownItems));
			Assert.Equal (new[] { "Conn 01", "Conn 02", "Conn 03" }, H.Texts (((ToolStripMenuItem)oNetId.DropDownItems [2]).DropDownItems));
			H.Click ("oMenuOndemandClicked", oNetId.DropDownItems [2]);
			Assert.Equal ("Name", H.oStgs.sIdentifier);
			ToolStripMenuItem oWheel = (ToolStripMenuItem)H.Item (H.oMenu.Items, "ホイールでのスクロール");
			H.Click ("oMenuOndemandClicked", H.Item (((ToolStripMenuItem)H.Item (oWheel.DropDownItems, "感度")).DropDownItems, "0.5"));
			H.Click ("oMenuOndemandClicked", H.Item (oWheel.DropDownItems, "逆方向"));
			// Sensitivity 0.5 followed by reverse direction gives -0.5, with the sign holding the
			// direction.
			Assert.Equal (-0.5, DDMSWheelHandler.dPolarityAndSensitivity);

			H.Call ("ApplicationExit", null, EventArgs.Empty);
			// The value is zeroed before the restart, so reading -0.5 afterwards shows that it
			// came from the saved settings file.
			DDMSWheelHandler.dPolarityAndSensitivity = 0;
			H.Start (bOnDemand: true);
			Assert.True (H.oStgs.bExecuteForce);
			Assert.Equal ("Name", H.oStgs.sIdentifier);
			Assert.Equal ("Conn 01", H.oStgs.dcInterface [H.G1].sId);
			Assert.Equal (-0.5, DDMSWheelHandler.dPolarityAndSensitivity);
			Assert.Equal (RestartNet.RestartNet.sMyVersion, H.oStgs.sMyVersion);
			H.DeleteSettings ();
		}

		[Fact]
		public void J8_ExpertValuesPerPropertyAndPerNetwork () {
			H.WriteRepo (H.Three ());
			H.DeleteSettings ();
			H.Start (bOnDemand: true, bExpert: true);
			CSettings.CMClass oMna = H.oExpert.oMClassMna;
			// One item per property, each listing "description: value" for every adapter.
			H.Call ("ShowPropertyValues", oMna, true, false);
			ToolStripMenuItem oName = (ToolStripMenuItem)H.Item (oMna.oCMenu.Items, "Name");
			Assert.Equal (new[] { "Wired One: Conn 01", "Wireless Two: Conn 02", "Disabled Three: Conn 03" }, H.Texts (oName.DropDownItems));
			ToolStripMenuItem oOther = (ToolStripMenuItem)H.Item (oMna.oCMenu.Items, "OtherPortType");
			Assert.False (oOther.Enabled);
			Assert.Equal ("書き込み専用", oOther.ToolTipText);

			CSettings.CMClass oWnac = H.oExpert.oMClassWnac;
			H.Call ("ShowPropertyValues", oWnac, true, false);
			// The third adapter's null DHCPServer is hidden by default, leaving two entries; with
			// bHideNullValue off it shows sNullSign instead.
			Assert.Equal (new[] { "Wired One: 192.0.2.1", "Wireless Two: 255.255.255.255" }, H.Texts (((ToolStripMenuItem)H.Item (oWnac.oCMenu.Items, "DHCPServer")).DropDownItems));
			H.oExpert.bHideNullValue = false;
			H.oExpert.sNullSign = "(null)";
			H.Call ("ShowPropertyValues", oWnac, true, false);
			Assert.Equal ("Disabled Three: (null)", ((ToolStripMenuItem)H.Item (oWnac.oCMenu.Items, "DHCPServer")).DropDownItems [2].Text);

			// With bEachNet set the values go to oCMenuEachNet, one item per adapter listing
			// "property: value".
			H.oExpert.bEachNet = true;
			H.Call ("ShowPropertyValues", oMna, true, false);
			ToolStripMenuItem oWired = (ToolStripMenuItem)H.Item (oMna.oCMenuEachNet.Items, "Wired One");
			Assert.Contains ("Name: Conn 01", H.Texts (oWired.DropDownItems));
			Assert.Contains ("InterfaceGuid: " + H.G1, H.Texts (oWired.DropDownItems));
			Assert.Equal (5, oMna.oCMenuEachNet.Items.Count);
		}

		[Fact]
		public void J8_SamplesMaxRebuildsTheExpertIdSamples () {
			H.WriteRepo (H.Three ());
			H.DeleteSettings ();
			H.Start (bOnDemand: true, bExpert: true);
			H.oExpert.bShowSampleIdSetting = true;
			H.Call ("SetupOndemand");
			H.Call ("MenuOndemandSetting");
			ToolStripMenuItem oMax = (ToolStripMenuItem)H.Item (H.oMenu.Items, "識別設定の参考値最大数");
			// Choosing 5 sets iIdSamplesMax and rebuilds the samples; with three adapters, three
			// samples fit under the limit.
			H.Click ("oMenuOndemandClicked", H.Item (oMax.DropDownItems, "5"));
			Assert.Equal (5, H.oStgs.iIdSamplesMax);
			ToolStripMenuItem oValueId = (ToolStripMenuItem)H.Item (H.oMenu.Items, "値のネットワーク識別");
			ToolStripMenuItem oMna = (ToolStripMenuItem)H.Item (oValueId.DropDownItems, "MSFT_NetAdapter");
			Assert.Equal (new[] { "Conn 01", "Conn 02", "Conn 03" }, H.Texts (((ToolStripMenuItem)H.Item (oMna.DropDownItems, "Name")).DropDownItems));
		}

		[Fact]
		public void J11_WaitPopupShowsProgress () {
			H.Start (bOnDemand: true);
			// An interval of 0 lets every change of iCurrent rewrite the text.
			H.oStgs.iWaitUpdateInterval = 0;
			CWait.Show ("お待ちください。", 200);
			CWait.iCurrent = 51;
			// The shown count is iCurrent - 1: 51 shows 50, and 50 / 200 gives 25 %.
			Assert.Contains ("現在 50 / 200  (25 %)", CWait.oWait.Items [0].Text);
			H.oStgs.bWaitHideProgress = true;
			CWait.iCurrent = 101;
			// After iCurrent becomes 101 the text still reads 50, so with bWaitHideProgress set
			// the count is not rewritten.
			Assert.Contains ("現在 50 / 200", CWait.oWait.Items [0].Text);
			CWait.Close ();
		}

		[Fact]
		public void J12_WheelMovesTheDropDownUnderThePointer () {
			H.Start (bOnDemand: true);
			H.Call ("InitDisp", "wheel", false);
			for (int i = 0; i < 5; i++) {
				H.oDisp.Items.Add ("item " + i);
			}
			H.oDisp.Show (new Point (100, 200));
			Cursor.Position = new Point (120, 270);
			Application.DoEvents ();
			DDMSWheelHandler.Enabled = true;
			IMessageFilter oFilter = (IMessageFilter)typeof (DDMSWheelHandler).GetField ("oFilter", BindingFlags.Static | BindingFlags.NonPublic).GetValue (null);
			// 0x020A is WM_MOUSEWHEEL, and the high word of wParam, 120, is one notch; the pointer
			// lies inside the drop-down shown at (100, 200).
			Message m = Message.Create (IntPtr.Zero, 0x020A, (IntPtr)(120 << 16), IntPtr.Zero);
			int iTop = H.oDisp.Top;
			DDMSWheelHandler.dPolarityAndSensitivity = 0.2;
			Assert.True (oFilter.PreFilterMessage (ref m));
			// 120 × 0.2 = 24 pixels down; then 120 × -0.5 = -60 gives 24 - 60 = -36. At 0 the
			// filter passes the message on and nothing moves.
			Assert.Equal (iTop + 24, H.oDisp.Top);
			DDMSWheelHandler.dPolarityAndSensitivity = -0.5;
			Assert.True (oFilter.PreFilterMessage (ref m));
			Assert.Equal (iTop - 36, H.oDisp.Top);
			DDMSWheelHandler.dPolarityAndSensitivity = 0;
			Assert.False (oFilter.PreFilterMessage (ref m));
			Assert.Equal (iTop - 36, H.oDisp.Top);
			DDMSWheelHandler.Enabled = false;
		}

		[Fact]
		public void J13_VersionAndManual () {
			H.Start (bOnDemand: true);
			H.Call ("ShowVersion");
			string[] sa = H.Texts (H.oDisp.Items);
			Assert.Equal ("バージョン情報", sa [0]);
			Assert.EndsWith (": 1.2.0.0", sa [1]);
			// "Build date: " is 12 characters and yyyy/MM/dd is 10, so the first 22 characters
			// hold just the date.
			Assert.Equal ("Build date: " + File.GetLastWriteTime (H.sExe).ToString ("yyyy/MM/dd"), sa [2].Substring (0, 22));
			Assert.StartsWith ("Windows: ", sa [3]);
			Assert.StartsWith (".NET CLR: ", sa [4]);
			Assert.True (File.Exists (Path.ChangeExtension (H.sExe, "pdf")));
			object[] oaArg = { Path.Combine (H.sDir, "none.pdf"), null, null };
			// The path is the first argument and the third receives the error message when the
			// help file cannot be opened.
			Assert.False ((bool)H.Call ("bShowHelpFile", oaArg));
			Assert.StartsWith ("ヘルプ・ファイルを開けません。", (string)oaArg [2]);
		}

		[Fact]
		public void J15_RestartDeletesTheChosenSettingsAndStartsANewInstance () {
			H.Start (bOnDemand: true);
			File.WriteAllText (CSettings.CMain.sPath, "main");
			File.WriteAllText (CSettings.CExpert.sPath, "expert");
			string sPath = (string)H.Get ("sMyPath");
			// The restart launches sMyPath, so it is pointed at the built executable and restored
			// in finally, even if the call throws.
			H.Set ("sMyPath", H.sExe);
			try {
				// The arguments delete the main settings file only, which is why the expert file
				// remains.
				Assert.True ((bool)H.Call ("bRestartApplicatin", true, false));
			} finally {
				H.Set ("sMyPath", sPath);
			}
			Assert.False (File.Exists (CSettings.CMain.sPath));
			Assert.True (File.Exists (CSettings.CExpert.sPath));
			string sWait = "-wait " + Process.GetCurrentProcess ().Id;
			string sChild = null;
			// The child is searched for by reading each process's command line from /proc, up to
			// 50 times at 100 ms apart, and is killed once found.
			for (int i = 0; i < 50 && sChild == null; i++) {
				foreach (string sProc in Directory.GetDirectories ("/proc").Where (s => char.IsDigit (Path.GetFileName (s) [0]))) {
					string sCmd = "";
					try {
						sCmd = File.ReadAllText (Path.Combine (sProc, "cmdline")).Replace ('\0', ' ');
					} catch {
					}
					if (sCmd.Contains ("RestartNet.exe") && sCmd.Contains (sWait)) {
						sChild = sCmd;
						Process.GetProcessById (int.Parse (Path.GetFileName (sProc))).Kill ();
					}
				}
				Thread.Sleep (100);
			}
			Assert.NotNull (sChild);
			// The new instance is started on demand with -nm and waits for this process's ID.
			Assert.Contains ("-on -nm " + sWait, sChild);
			H.DeleteSettings ();
		}
	}
}
