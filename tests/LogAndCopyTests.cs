using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Library;
using RestartNet;
using Xunit;

namespace Tests {
	/// <summary>J9 (copy of a menu as text) and J10 (the event log view).</summary>
	public class LogAndCopyTests {
		private static string[] Copy (ContextMenuStrip oM) {
			List<string> ls = new List<string> ();
			foreach (ToolStripItem o in oM.Items) {
				CCopyMenu.Copy (0, o, oM.ShowCheckMargin, ls);
			}
			return string.Join ("\r\n", ls).Split (new[] { "\r\n" }, StringSplitOptions.None);
		}

		[Fact]
		public void J9_MenuIsCopiedAsTheCopySettingsSay () {
			H.Start (bOnDemand: true);
			ContextMenuStrip oM = new ContextMenuStrip { ShowCheckMargin = true };
			oM.Items.Add ("Title && more");
			oM.Items.Add ("&Off").Enabled = false;
			ToolStripMenuItem oChk = (ToolStripMenuItem)oM.Items.Add ("Checked");
			oChk.Checked = true;
			oChk.ToolTipText = "tip1\r\ntip2";
			oM.Items.Add (new ToolStripSeparator ());
			((ToolStripMenuItem)oM.Items.Add ("Sub")).DropDownItems.Add ("Child");

			CSettings.CMenuCopy oCopy = H.oStgs.oMenuCopy;
			oCopy.sDepthLevel = "N{0}: ";
			oCopy.sDisabled = "[d]";
			oCopy.saCheckState = new[] { "[ ]", "[i]", "[c]" };
			oCopy.sSeparator = "---";
			oCopy.sTooltip = "§ ";
			Assert.Equal (new[] { "0: [ ]Title & more", "0: [d][ ]Off", "0: [c]Checked", "0: § tip1", "0: § tip2", "0: ---", "0: [ ]Sub", "1: Child" }, Copy (oM));

			oCopy.sDepthLevel = "C  ❖[{0}]";
			oCopy.sDisabled = null;
			oCopy.sSeparator = null;
			oCopy.sTooltip = null;
			oCopy.saCheckState = new string[] { null, null, null };
			Assert.Equal (new[] { "[0]Title & more", "[0]Checked", "[0]Sub", "  [1]Child" }, Copy (oM));
			oCopy.sDepthLevel = "R\t";
			Assert.Equal ("\tChild", Copy (oM).Last ());
			// A setting without its delimiter is refused and the last one stays.
			oCopy.sDepthLevel = "C  [{0}]";
			Assert.Equal ("R\t", oCopy.sDepthLevel);
			// So is an empty one, as a blank value in the settings file gives.
			oCopy.sDepthLevel = "";
			Assert.Equal ("R\t", oCopy.sDepthLevel);

			// A middle click on a menu's title copies the menu to the clipboard.
			H.Call ("InitDisp", "Title", false);
			H.oDisp.Items.Add ("Value: 1");
			H.Call ("TitleMouseUp", H.oDisp.Items [0], new MouseEventArgs (MouseButtons.Middle, 1, 0, 0, 0));
			Assert.Equal ("Title\r\nValue: 1\r\n", Clipboard.GetText ());
		}

		/// <summary>WriteLog's entries, newest iLogItemsMax, merged with the System log's power entries when set.</summary>
		[Fact]
		public void J10_EventLogViewShowsTheNewestEntries () {
			H.Start (bOnDemand: true);
			if (!EventLog.SourceExists ("RestartNet")) {
				EventLog.CreateEventSource ("RestartNet", "Application");
			}
			const string csPower = "Microsoft-Windows-Power-Troubleshooter";
			if (!EventLog.SourceExists (csPower)) {
				EventLog.CreateEventSource (csPower, "System");
			}
			H.Set ("bLog", true);
			H.oStgs.iLogItemsMax = 3;
			H.oStgs.bSysResumeLog = false;
			// With no entry of its own the view says so in a message box, closed here, and
			// closes its wait popup.
			using (EventLog oApp = new EventLog ("Application")) {
				oApp.Clear ();
			}
			bool bBox = false;
			System.Windows.Forms.Timer oTimer = new System.Windows.Forms.Timer { Interval = 200 };
			oTimer.Tick += (s, e) => Application.OpenForms.Cast<Form> ().ToList ().ForEach (f => { bBox = true; f.Close (); });
			oTimer.Start ();
			H.Call ("ShowEventLog", true);
			WaitForWorkers ();
			oTimer.Stop ();
			Assert.True (bBox);
			Assert.False (CWait.oWait.Visible);

			string sRun = "run " + DateTime.Now.Ticks + " ";
			for (int i = 1; i <= 5; i++) {
				H.Call ("WriteLog", sRun + i + "\r\nsecond line");
			}
			Assert.Equal (new[] { sRun + "3", sRun + "4", sRun + "5" }, ShowEventLog ().Skip (1).Select (s => s.Substring (s.IndexOf ("run "))));

			Thread.Sleep (1100);
			EventLog.WriteEntry (csPower, "The system has returned from a low power state.");
			H.oStgs.bSysResumeLog = true;
			string[] sa = ShowEventLog ();
			Assert.Equal (4, sa.Length);
			Assert.EndsWith (sRun + "4", sa [1]);
			Assert.EndsWith ("The system has returned from a low power state.", sa [3]);
			ContextMenuStrip oLog = (ContextMenuStrip)H.Get ("oEventLog");
			Assert.True (((ToolStripMenuItem)oLog.Items [3]).Checked);
			// A refresh asked for while one runs is served by the running one.
			H.Call ("ShowEventLog", true);
			Assert.Equal (sa, ShowEventLog ());

			// Exit while the log is still being read cancels the reader and shows nothing: a handler
			// put before the reader holds it until exit cancels, and a timer closes any message box.
			BackgroundWorker oBk = (BackgroundWorker)H.Get ("oBkWorker");
			DoWorkEventHandler oRead = (DoWorkEventHandler)Delegate.CreateDelegate (typeof (DoWorkEventHandler), H.T, "oBkWorkerPrepEventLog");
			oBk.DoWork -= oRead;
			oBk.DoWork += (s, e) => SpinWait.SpinUntil (() => oBk.CancellationPending, 20000);
			oBk.DoWork += oRead;
			bBox = false;
			oTimer.Start ();
			H.Call ("ShowEventLog", true);
			H.Call ("ApplicationExit", null, EventArgs.Empty);
			oTimer.Stop ();
			Assert.False (bBox);
		}

		/// <summary>ShowEventLog as the menu calls it, with the message loop turning until the view is shown.</summary>
		private static string[] ShowEventLog () {
			H.Set ("oEventLog", null);
			H.Call ("ShowEventLog", true);
			DateTime dtEnd = DateTime.Now.AddSeconds (20);
			ContextMenuStrip oLog = null;
			while ((oLog = (ContextMenuStrip)H.Get ("oEventLog")) == null && DateTime.Now < dtEnd) {
				Application.DoEvents ();
				Thread.Sleep (20);
			}
			Assert.NotNull (oLog);
			WaitForWorkers ();
			return H.Texts (oLog.Items);
		}

		/// <summary>Turns the message loop until the log worker and its status worker have ended.</summary>
		private static void WaitForWorkers () {
			BackgroundWorker oBk = (BackgroundWorker)H.Get ("oBkWorker"), oBkStatus = (BackgroundWorker)H.Get ("oBkStatus");
			for (DateTime dt = DateTime.Now.AddSeconds (20); (oBk.IsBusy || oBkStatus.IsBusy) && DateTime.Now < dt; Thread.Sleep (20)) {
				Application.DoEvents ();
			}
		}
	}
}
