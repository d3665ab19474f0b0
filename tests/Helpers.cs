/*
 * Sets up the surroundings the program runs in and reaches its private statics by reflection for
 * the tests. The static constructor points the WMI stub's repository, Mono's event log and the XDG
 * config folder into a per-process temp folder before any test code uses them; child processes
 * started by Run inherit these variables. WriteRepo writes the repository that both the in-process
 * calls and the child runs read, Repo and Status read values back from it, and Reset or Start put
 * the program's statics into a fresh state before a test calls into it.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using RestartNet;

[assembly: Xunit.CollectionBehavior (DisableTestParallelization = true)]

namespace Tests {
	/// <summary>An adapter of the repository file the tests write.</summary>
	internal class CAdapter {
		internal string sGuid;
		internal string sDesc;
		/// <summary>
		/// Written as MediaConnectState; Three uses 1 for G1 and 2 for the other two adapters.
		/// </summary>
		internal uint iMedia = 1;
		internal bool bLocked;
		/// <summary>
		/// Becomes the Status of the adapter's CIM_LogicalDevice entry: "OK" when true, "Error"
		/// when false.
		/// </summary>
		internal bool bEnabled = true;
		/// <summary>
		/// When this or sIp is null, sInst leaves the value out (DHCPServer, or IPAddress and
		/// IPSubnet), so the stub reads it back as null.
		/// </summary>
		internal string sDhcp;
		internal string sIp;
	}

	/// <summary>
	/// The program's own statics, reached by reflection, and the surroundings Main works in: the
	/// WMI stand-in's repository, the event log folder and the settings folder, all under a temp
	/// folder of this test run.
	/// </summary>
	internal static class H {
		internal static readonly Type T = typeof (RestartNet.RestartNet);
		private const BindingFlags F = BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
		/// <summary>
		/// The process id in the folder name keeps concurrent test runs from sharing a repository
		/// or settings.
		/// </summary>
		internal static readonly string sDir = Path.Combine (Path.GetTempPath (), "restartnet-tests-" + Process.GetCurrentProcess ().Id);
		internal static readonly string sRepo = Path.Combine (sDir, "repo.xml");
		internal static readonly string sEvents = Path.Combine (sDir, "events");
		internal static readonly string sConfig = Path.Combine (sDir, "config");
		internal static readonly string sExe = new Uri (T.Assembly.CodeBase).LocalPath;		// not the shadow copy
		/// <summary>
		/// The three GUIDs differ only in their last two digits, and WriteRepo derives its names
		/// and IDs from fixed offsets within them.
		/// </summary>
		internal const string G1 = "{11111111-2222-3333-4444-555555555501}";
		internal const string G2 = "{11111111-2222-3333-4444-555555555502}";
		internal const string G3 = "{11111111-2222-3333-4444-555555555503}";

		/// <summary>
		/// Runs before the first member of H is used, so every later repository load, event log
		/// access and settings path sees these variables.
		/// </summary>
		static H () {
			Directory.CreateDirectory (Path.Combine (sEvents, "Application"));
			Directory.CreateDirectory (Path.Combine (sEvents, "System"));
			Environment.SetEnvironmentVariable ("WMI_REPOSITORY", sRepo);
			Environment.SetEnvironmentVariable ("MONO_EVENTLOG_TYPE", "local:" + sEvents);
			Environment.SetEnvironmentVariable ("XDG_CONFIG_HOME", sConfig);
		}

		internal static object Get (string sName) {
			FieldInfo oF = T.GetField (sName, F);
			// Looks for a field first and falls back to a property; a name that is neither ends in
			// a NullReferenceException.
			return oF != null ? oF.GetValue (null) : T.GetProperty (sName, F).GetValue (null);
		}

		internal static void Set (string sName, object oValue) {
			FieldInfo oF = T.GetField (sName, F);
			if (oF != null) {
				oF.SetValue (null, oValue);
			} else {
				T.GetProperty (sName, F).SetValue (null, oValue);
			}
		}

		internal static object Call (string sName, params object[] oaArg) {
			// Picks the method by name, argument count and argument types, where a null argument
			// or a by-ref parameter matches anything; Single throws if no overload, or more than
			// one, fits.
			MethodInfo oM = T.GetMethods (F).Single (m => m.Name == sName && m.GetParameters ().Length == oaArg.Length &&
				m.GetParameters ().Select ((p, i) => oaArg [i] == null || p.ParameterType.IsInstanceOfType (oaArg [i]) || p.ParameterType.IsByRef).All (b => b));
			try {
				return oM.Invoke (null, oaArg);
			} catch (TargetInvocationException e) {
				// Rethrows the program's own exception, so tests see that exception rather than
				// the reflection wrapper.
				throw e.InnerException;
			}
		}

		/// <summary>A value of one of the program's private enums, by name.</summary>
		internal static object E (string sEnum, string sValue) {
			return Enum.Parse (T.GetNestedType (sEnum, F), sValue);
		}

		internal static CSettings.CMain oStgs {
			get { return RestartNet.RestartNet.oStgsMain; }
		}

		internal static CSettings.CExpert oExpert {
			get { return (CSettings.CExpert)Get ("oStgsExpert"); }
		}

		/// <summary>Clears the statics that a run of Main starts from, closing the menus of the last test.</summary>
		internal static void Reset () {
			// Runs over a copy of the keys, and then clears the dictionary, so no menu from an
			// earlier test remains registered.
			foreach (ContextMenuStrip oM in RestartNet.RestartNet.dcCMenuCancel.Keys.ToList ()) {
				oM.Close ();
			}
			RestartNet.RestartNet.dcCMenuCancel.Clear ();
			((IList)Get ("loMenuExtend")).Clear ();
			NotifyIcon oIcon = (NotifyIcon)Get ("oNotifyIcon");
			if (oIcon != null) {
				oIcon.Visible = false;
			}
			foreach (string s in new[] { "oMenu", "oMenuIf", "oDisp", "oEventLog", "oaMenuNormal", "oaMenuSetting", "oStgsMain", "oStgsExpert",
				"oBkWorker", "oBkStatus", "oNotifyIcon", "sTitleTail", "sDelay", "_sIfGuid", "sIfGuidBra", "sIfDescription", "oMutex", "oaCMClass" }) {
				Set (s, null);
			}
			foreach (string s in new[] { "bOnDemand", "bExpert", "bLog", "bLogSource", "bIfDisconnected", "bIfUnknownDhcp", "bIfNotInet", "bGuidArg",
				"bUpdateIfReq", "bMenuSetting", "bUpdateEventLog", "bAcknowledge", "bErrorExit", "bNotElevate", "bLogOrMsg" }) {
				Set (s, false);
			}
			Set ("bNoMessage", true);
			Set ("iDelay", 0);
			Set ("iParent", 0);
			Set ("iResumeRun", 0);
			Set ("iResumeRestart", 0);
			Set ("sStgsNum", "");
			Set ("eCommand", E ("ECommand", "None"));
			Set ("eMenuUpdate", E ("EMenuUpdate", "None"));
			// Replaced by a new instance of the list's own runtime type, which empties the log
			// without naming that type here.
			Set ("loLog", Activator.CreateInstance (Get ("loLog").GetType ()));
			Set ("dtStart", DateTime.Now);
			Set ("iMyPid", Process.GetCurrentProcess ().Id);
			CWait.oWait = null;
		}

		/// <summary>
		/// Main's own setup for a command, a GUID and the OnDemand and expert switches: the settings
		/// files under the test folder are loaded as Main loads them, then InitAndFillSettings.
		/// </summary>
		internal static void Start (string sCommand = "None", string sGuid = null, bool bOnDemand = false, bool bExpert = false) {
			Reset ();
			// Writes the three default adapters only when no repository exists, so a repository
			// that a test wrote just before calling Start is kept.
			if (!File.Exists (sRepo)) {
				WriteRepo (Three ());
			}
			Set ("eCommand", E ("ECommand", sCommand));
			Set ("bOnDemand", bOnDemand);
			Set ("bExpert", bExpert);
			if (sGuid != null) {
				Set ("sIfGuid", sGuid);
			}
			// Settings paths are redirected into the test folder before Load, so the user's real
			// settings are never read or written.
			CSettings.CMain.sPath = Path.Combine (sDir, "RestartNet.xml");
			CSettings.CExpert.sPath = Path.Combine (sDir, "RestartNetE.xml");
			RestartNet.RestartNet.oStgsMain = (CSettings.CMain)CSettings.Load (CSettings.CMain.sPath, typeof (CSettings.CMain));
			// Without bExpert, oStgsExpert stays null, as Reset left it.
			if (bExpert) {
				Set ("oStgsExpert", CSettings.Load (CSettings.CExpert.sPath, typeof (CSettings.CExpert)));
			}
			Call ("InitAndFillSettings");
		}

		internal static void DeleteSettings () {
			File.Delete (Path.Combine (sDir, "RestartNet.xml"));
			File.Delete (Path.Combine (sDir, "RestartNetE.xml"));
		}

		/// <summary>Writes the WMI stand-in's repository with these adapters, joined across the classes as on Windows.</summary>
		internal static void WriteRepo (params CAdapter[] aoAd) {
			// Each adapter appears once in every class, linked by its GUID or by its PNPDeviceID,
			// so lookups that cross classes find it.
			StringBuilder oSb = new StringBuilder ("<repository><namespace name=\"root\\StandardCimv2\"><class name=\"MSFT_NetAdapter\">");
			// A "name:type" entry gives the property a CIM type that the stub boxes by, so
			// MediaConnectState is read back as a uint; a bare name is a string.
			oSb.Append (sProps ("InterfaceGuid", "InterfaceDescription", "Name", "MediaConnectState:uint32", "AdminLocked:boolean", "NetworkAddresses:string[]", "PNPDeviceID", "OtherPortType", "PortType:uint32", "RequestedSpeed:uint64", "UsageRestriction:uint32"));
			foreach (CAdapter o in aoAd) {
				// For G1, Substring(35, 2) is "01", so Name is "Conn 01", and Substring(31, 6) is
				// "555501", so NetworkAddresses holds "00155D555501".
				oSb.Append (sInst ("InterfaceGuid", o.sGuid, "InterfaceDescription", o.sDesc, "Name", "Conn " + o.sGuid.Substring (35, 2), "MediaConnectState", o.iMedia.ToString (),
					"AdminLocked", o.bLocked ? "true" : "false", "NetworkAddresses", "<item>00155D" + o.sGuid.Substring (31, 6) + "</item>", "PNPDeviceID", sDev (o)));
			}
			oSb.Append ("</class><class name=\"CIM_NetworkPort\">" + sProps ("DeviceID", "Name"));
			foreach (CAdapter o in aoAd) {
				oSb.Append (sInst ("DeviceID", o.sGuid, "Name", o.sDesc));
			}
			oSb.Append ("</class></namespace><namespace name=\"root\\CIMV2\"><class name=\"Win32_NetworkAdapter\">" + sProps ("GUID", "PNPDeviceID", "Name"));
			foreach (CAdapter o in aoAd) {
				oSb.Append (sInst ("GUID", o.sGuid, "PNPDeviceID", sDev (o), "Name", o.sDesc));
			}
			oSb.Append ("</class><class name=\"Win32_NetworkAdapterConfiguration\">" + sProps ("SettingID", "Description", "IPAddress:string[]", "IPSubnet:string[]", "DHCPServer"));
			foreach (CAdapter o in aoAd) {
				oSb.Append (sInst ("SettingID", o.sGuid, "Description", o.sDesc, "IPAddress", o.sIp == null ? null : "<item>" + o.sIp + "</item>",
					"IPSubnet", o.sIp == null ? null : "<item>255.255.255.0</item>", "DHCPServer", o.sDhcp));
			}
			oSb.Append ("</class><class name=\"CIM_LogicalDevice\">" + sProps ("PNPDeviceID", "Status", "Name"));
			foreach (CAdapter o in aoAd) {
				oSb.Append (sInst ("PNPDeviceID", sDev (o), "Status", o.bEnabled ? "OK" : "Error", "Name", o.sDesc));
			}
			// The single Win32_NetworkConnection instance is named \\nas\share once the C# escapes
			// are resolved.
			oSb.Append ("</class><class name=\"Win32_NetworkConnection\">" + sProps ("Name") + sInst ("Name", "\\\\nas\\share") + "</class></namespace></repository>");
			File.WriteAllText (sRepo, oSb.ToString ());
		}

		private static string sDev (CAdapter o) {
			// Substring(33, 4) of G1 is "5501", which gives "PCI\VEN_8086&DEV_5501" once read as
			// XML; the & is escaped because sInst inserts values without escaping.
			return "PCI\\VEN_8086&amp;DEV_" + o.sGuid.Substring (33, 4);
		}

		private static string sProps (params string[] saProp) {
			// For example, "AdminLocked:boolean" becomes a property named AdminLocked of type
			// boolean.
			return string.Concat (saProp.Select (s => s.Contains (':') ? "<property name=\"" + s.Split (':') [0] + "\" type=\"" + s.Split (':') [1] + "\"/>" : "<property name=\"" + s + "\" type=\"string\"/>"));
		}

		private static string sInst (params string[] saNameValue) {
			StringBuilder oSb = new StringBuilder ("<instance>");
			for (int i = 0; i < saNameValue.Length; i += 2) {
				// Values are appended raw, so they must already be well-formed XML, as the <item>
				// lists and the &amp; are.
				if (saNameValue [i + 1] != null) {
					oSb.Append ("<value name=\"" + saNameValue [i] + "\">" + saNameValue [i + 1] + "</value>");
				}
			}
			return oSb.Append ("</instance>").ToString ();
		}

		/// <summary>A value in the repository now: the property of the instance whose sKeyProp is sKey.</summary>
		internal static string Repo (string sClass, string sKeyProp, string sKey, string sProp) {
			XmlDocument oDoc = new XmlDocument ();
			oDoc.Load (sRepo);
			// Matches the key by exact, case-sensitive text, unlike the stub's own lookups, which
			// ignore case.
			foreach (XmlElement oInst in oDoc.SelectNodes ("//class[@name='" + sClass + "']/instance")) {
				XmlNode oKey = oInst.SelectSingleNode ("value[@name='" + sKeyProp + "']");
				if (oKey != null && oKey.InnerText == sKey) {
					XmlNode oVal = oInst.SelectSingleNode ("value[@name='" + sProp + "']");
					return oVal == null ? null : oVal.InnerText;
				}
			}
			return null;
		}

		internal static string Status (string sGuid) {
			// Chains two lookups: GUID to PNPDeviceID in MSFT_NetAdapter, then PNPDeviceID to
			// Status in CIM_LogicalDevice; if either step finds nothing, the result is null.
			return Repo ("CIM_LogicalDevice", "PNPDeviceID", Repo ("MSFT_NetAdapter", "InterfaceGuid", sGuid, "PNPDeviceID"), "Status");
		}

		/// <summary>Runs RestartNet.exe under Mono as a user does; -1 when it did not end within the time.</summary>
		internal static int Run (params string[] saArg) {
			// Only the exe path is quoted; the joined arguments are split again at spaces by the
			// child's command line.
			ProcessStartInfo oPsi = new ProcessStartInfo ("mono", "\"" + sExe + "\" " + string.Join (" ", saArg));
			oPsi.UseShellExecute = false;
			using (Process oP = Process.Start (oPsi)) {
				// Waits up to 60 s, and kills a run that hangs, for instance on a dialog, so the
				// test fails with -1 instead of blocking.
				if (!oP.WaitForExit (60000)) {
					oP.Kill ();
					return -1;
				}
				return oP.ExitCode;
			}
		}

		/// <summary>The item of the collection whose text starts with sText.</summary>
		internal static ToolStripItem Item (ToolStripItemCollection oItems, string sText) {
			// First throws when no item's text starts with sText.
			return oItems.Cast<ToolStripItem> ().First (o => o.Text.StartsWith (sText));
		}

		/// <summary>Clicks an item as the menu's ItemClicked does, through the named handler.</summary>
		internal static void Click (string sHandler, ToolStripItem oItem) {
			// Passes the item's Owner as the sender, in the same form the menu's ItemClicked event
			// provides.
			Call (sHandler, oItem.Owner, new ToolStripItemClickedEventArgs (oItem));
		}

		internal static string[] Texts (ToolStripItemCollection oItems) {
			return oItems.Cast<ToolStripItem> ().Select (o => o.Text).ToArray ();
		}

		internal static ContextMenuStrip oMenu {
			get { return (ContextMenuStrip)Get ("oMenu"); }
		}

		internal static ContextMenuStrip oDisp {
			get { return (ContextMenuStrip)Get ("oDisp"); }
		}

		internal static CAdapter[] Three () {
			return new[] {
				new CAdapter { sGuid = G1, sDesc = "Wired One", iMedia = 1, sDhcp = "192.0.2.1", sIp = "192.0.2.10" },
				new CAdapter { sGuid = G2, sDesc = "Wireless Two", iMedia = 2, sDhcp = "255.255.255.255" },
				new CAdapter { sGuid = G3, sDesc = "Disabled Three", iMedia = 2, bEnabled = false }
			};
		}
	}
}
