/*
 * Tests the program in two ways: some run RestartNet.exe as a child process through H.Run and
 * check its exit code and the repository file it changed, and others call its private statics
 * in-process through H.Call and H.Get after H.Reset or H.Start. Every test depends on the files
 * and statics that H sets up in its static constructor. The tests share these files and statics,
 * so they rely on the assembly-wide setting in Helpers that turns off parallel runs.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using RestartNet;
using Xunit;

namespace Tests {
	/// <summary>J1, J2, J5: RestartNet.exe run from the command line, and the rules of J1.</summary>
	public class CommandLineTests {
		[Fact]
		public void J1_DisableByGuidDisablesTheAdapter () {
			H.WriteRepo (H.Three ());
			// Disabling G1 writes "Error" into the Status of G1's CIM_LogicalDevice entry in the
			// repository, while G2's device keeps "OK".
			Assert.Equal (0, H.Run ("disable", "-nm", H.G1));
			Assert.Equal ("Error", H.Status (H.G1));
			Assert.Equal ("OK", H.Status (H.G2));
			// The GUID is passed in lower case, and G2 is still expected to become AdminLocked, so
			// the program has to match GUIDs without regard to case.
			Assert.Equal (0, H.Run ("lo", "-nm", H.G2.ToLower ()));
			Assert.Equal ("true", H.Repo ("MSFT_NetAdapter", "InterfaceGuid", H.G2, "AdminLocked"));
			// An unknown GUID fails with exit code 3.
			Assert.Equal (3, H.Run ("enable", "-nm", "{99999999-2222-3333-4444-555555555501}"));
		}

		[Fact]
		public void J2_WrongCommandLinesExitWithOne () {
			// Each string holds several options: Run joins its arguments into one command line, so
			// the process receives them split at the spaces.
			foreach (string s in new[] { "-nm -bogus", "-nm disable enable", "-nm -de", "-nm -de x", "-nm -wait", "-nm -wait -3", "-nm nonsense" }) {
				Assert.Equal (1, H.Run (s));
			}
			// The same options written rightly pass the parser: the unknown GUID then fails with 3.
			Assert.Equal (3, H.Run ("-nm enable -de 0.1 -wait 0 {99999999-2222-3333-4444-555555555501}"));
			// -acknowledge, as 設定を表示 lists it, is the long form of -ac.
			H.Reset ();
			// Called in-process after Reset, so the test sees only the effect of this one
			// argument.
			Assert.True ((bool)H.Call ("bReadArgs", new object[] { new[] { "-acknowledge" } }));
			Assert.True ((bool)H.Get ("bAcknowledge"));
		}

		[Fact]
		public void J5_SourceIsCreatedThenDeleted () {
			H.Reset ();
			// Written to pass from either starting state: the first run must flip whether the
			// source exists, and the second must flip it back. The event log lives in the test
			// folder that H's static constructor sets.
			bool bBefore = EventLog.SourceExists ("RestartNet");
			Assert.Equal (0, H.Run ("source", "-nm"));
			Assert.NotEqual (bBefore, EventLog.SourceExists ("RestartNet"));
			Assert.Equal (0, H.Run ("so", "-nm"));
			Assert.Equal (bBefore, EventLog.SourceExists ("RestartNet"));
		}

		[Fact]
		public void J1_DelayIsReadInSecondsWithinTwelveHours () {
			H.Reset ();
			Assert.True ((bool)H.Call ("bReadArgs", new object[] { new[] { "-de", "2.5", "restart" } }));
			// Seconds are stored as milliseconds: 2.5 s gives 2500.
			Assert.Equal (2500, H.Get ("iDelay"));
			H.Reset ();
			// 43200 s is exactly twelve hours, so the upper bound itself is accepted; -0.5 and
			// 43200.5 fall outside the range and are refused.
			Assert.True ((bool)H.Call ("bReadArgs", new object[] { new[] { "-de", "43200" } }));
			foreach (string s in new[] { "-0.5", "43200.5" }) {
				H.Reset ();
				Assert.False ((bool)H.Call ("bReadArgs", new object[] { new[] { "-de", s } }));
			}
		}

		/// <summary>-if / -id / -in: the command runs when any of the asked conditions holds; no condition always runs.</summary>
		[Fact]
		public void J1_ConditionsOfRestart () {
			H.WriteRepo (H.Three ());
			H.Start (bOnDemand: true);
			object[] oaArg;
			// ORs each named ENetState value onto Any; for example, "Disconnected, DhcpUnknown"
			// gives Any | Disconnected | DhcpUnknown.
			Func<string, string, bool> bRuns = (sGuid, sCond) => {
				object eCond = H.E ("ENetState", "Any");
				foreach (string s in sCond.Split (new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) {
					eCond = Enum.ToObject (eCond.GetType (), (int)eCond | (int)H.E ("ENetState", s.Trim ()));
				}
				oaArg = new object[] { sGuid, eCond, null, false };
				return (bool)H.Call ("bNetState", oaArg);
			};
			// 0x440 is IPv4Internet | IPv6Internet in the stub's ConnectivityStates, which reads
			// the host's real interfaces, so the InetDisconn results depend on the machine running
			// the test.
			bool bInternet = (NetworkListManagerFlags () & 0x440) != 0;
			// G1: connected, DHCP known; G2: disconnected, DHCP unknown.
			Assert.True (bRuns (H.G1, ""));
			Assert.False (bRuns (H.G1, "Disconnected"));
			Assert.True (bRuns (H.G2, "Disconnected"));
			Assert.False (bRuns (H.G1, "DhcpUnknown"));
			Assert.True (bRuns (H.G2, "DhcpUnknown"));
			Assert.True (bRuns (H.G2, "Disconnected, DhcpUnknown"));
			Assert.True (bRuns (H.G1, "Disconnected, DhcpKnown"));
			Assert.Equal (!bInternet, bRuns (H.G1, "InetDisconn"));
			Assert.Equal (!bInternet, bRuns (H.G1, "Disconnected, InetDisconn"));
			Assert.False ((bool)H.Call ("bNetState", H.G1, H.E ("ENetState", "Never"), null, false));
		}

		private static int NetworkListManagerFlags () {
			return (int)Microsoft.WindowsAPICodePack.Net.NetworkListManager.Connectivity;
		}

		/// <summary>UpdateInterface fills dcInterface through the WMI stand-in; a vanished adapter loses Exist.</summary>
		[Fact]
		public void UpdateInterfaceReadsTheAdaptersAndDropsVanishedOnes () {
			H.WriteRepo (H.Three ());
			H.Start (bOnDemand: true);
			// Three() marks G3 as not enabled, so its device Status is "Error", which gives
			// bEnabled false.
			CSettings.CInterface o1 = H.oStgs.dcInterface [H.G1], o2 = H.oStgs.dcInterface [H.G2], o3 = H.oStgs.dcInterface [H.G3];
			Assert.True (o1.bEnabled && o2.bEnabled && !o3.bEnabled);
			Assert.Equal (new[] { 1, 2, 2 }, new[] { o1.iMediaConnectState, o2.iMediaConnectState, o3.iMediaConnectState });
			Assert.Equal ("192.0.2.10", o1.sIPAddress);
			Assert.Equal ("192.0.2.1", o1.sDHCPServer);
			Assert.Null (o3.sDHCPServer);
			Assert.Equal ("Wired One", o1.sId);
			Assert.Equal (EState.Show, o1.eState);

			// Rewriting the repository without G3 makes G3 vanish: it loses Exist and keeps only
			// Selected, while G2 keeps Show.
			H.WriteRepo (H.Three ().Take (2).ToArray ());
			H.Call ("UpdateInterface");
			Assert.Equal (EState.Selected, o3.eState);
			Assert.Equal (EState.Show, o2.eState);
		}
	}
}
