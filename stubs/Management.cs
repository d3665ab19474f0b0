// Stand-in for WMI (System.Management): Windows' management service is not on these machines and
// Mono's own System.Management throws NotImplementedException. Only the members RestartNet calls
// are here. Classes, instances and their values come from one XML repository file, named by the
// environment variable WMI_REPOSITORY, else wmi-sample.xml beside this assembly. MSFT_NetAdapter's
// methods change that file as the real ones change the machine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;

namespace System.Management {
	/// <summary>
	/// Only the codes listed here exist in this stub; the public ManagementStatus enum has many
	/// more members.
	/// </summary>
	public enum ManagementStatus {
		NoError = 0,
		Failed = unchecked((int)0x80041001),
		NotFound = unchecked((int)0x80041002),
		AccessDenied = unchecked((int)0x80041003),
		InvalidClass = unchecked((int)0x80041010),
		InvalidQuery = unchecked((int)0x80041017),
		InvalidMethod = unchecked((int)0x80041055),
		InvalidNamespace = unchecked((int)0x8004100E),
		Unexpected = unchecked((int)0x8004101D)
	}

	public class ManagementException : SystemException {
		private readonly ManagementStatus eCode;
		public ManagementException (ManagementStatus eCode, string sMessage) : base (sMessage) {
			this.eCode = eCode;
			Source = "System.Management";
		}
		public ManagementStatus ErrorCode {
			get { return eCode; }
		}
	}

	/// <summary>
	/// Empty here, so every ObjectGetOptions passed in is ignored; the public class inherits
	/// settings such as Timeout and Context from ManagementOptions.
	/// </summary>
	public class ObjectGetOptions {
	}

	/// <summary>
	/// Empty here, so the options given to InvokeMethod change nothing, unlike the public class,
	/// which carries a Timeout.
	/// </summary>
	public class InvokeMethodOptions {
	}

	public class EnumerationOptions {
		public bool ReturnImmediately { get; set; } = true;
	}

	/// <summary>
	/// Carries only Name here; the public PropertyData also exposes the property's Value, Type and
	/// IsArray.
	/// </summary>
	public class PropertyData {
		internal PropertyData (string sName) {
			Name = sName;
		}
		public string Name { get; private set; }
	}

	public class PropertyDataCollection : IEnumerable {
		private readonly List<PropertyData> loProp = new List<PropertyData> ();
		internal PropertyDataCollection (IEnumerable<string> saName) {
			foreach (string sName in saName) {
				loProp.Add (new PropertyData (sName));
			}
		}
		public int Count {
			get { return loProp.Count; }
		}
		public IEnumerator GetEnumerator () {
			return loProp.GetEnumerator ();
		}
	}

	/// <summary>The repository file: namespaces, classes with typed properties, and instances.</summary>
	internal static class CRepository {
		internal static string sPath {
			get {
				string sFile = Environment.GetEnvironmentVariable ("WMI_REPOSITORY");
				if (string.IsNullOrEmpty (sFile)) {
					sFile = Path.Combine (Path.GetDirectoryName (typeof (CRepository).Assembly.Location), "wmi-sample.xml");
				}
				return sFile;
			}
		}

		internal static XmlDocument oLoad () {
			XmlDocument oDoc = new XmlDocument ();
			oDoc.Load (sPath);
			return oDoc;
		}

		/// <summary>"\\.\root\CIMV2" and "root\cimv2" name the same namespace.</summary>
		internal static XmlElement oClass (XmlDocument oDoc, string sScope, string sClass) {
			string sNs = sScope.StartsWith (@"\\") ? sScope.Substring (sScope.IndexOf ('\\', 2) + 1) : sScope;
			foreach (XmlElement oNs in oDoc.DocumentElement.SelectNodes ("namespace")) {
				if (string.Compare (oNs.GetAttribute ("name"), sNs, true) != 0) {
					continue;
				}
				foreach (XmlElement oCls in oNs.SelectNodes ("class")) {
					if (string.Compare (oCls.GetAttribute ("name"), sClass, true) == 0) {
						return oCls;
					}
				}
				throw new ManagementException (ManagementStatus.InvalidClass, "Invalid class " + sClass);
			}
			throw new ManagementException (ManagementStatus.InvalidNamespace, "Invalid namespace " + sScope);
		}

		internal static List<string> lsProperties (XmlElement oCls) {
			List<string> lsName = new List<string> ();
			foreach (XmlElement oProp in oCls.SelectNodes ("property")) {
				lsName.Add (oProp.GetAttribute ("name"));
			}
			return lsName;
		}

		/// <summary>A value boxed as WMI boxes its CIM type; an absent value is null.</summary>
		internal static object oValue (XmlElement oCls, XmlElement oInst, string sName) {
			XmlElement oProp = (XmlElement)oCls.SelectSingleNode ("property[@name='" + sName + "']");
			XmlElement oVal = oValueElement (oInst, sName);
			if (oVal == null) {
				return null;
			}
			string sType = oProp.GetAttribute ("type");
			if (sType.EndsWith ("[]")) {
				XmlNodeList oItems = oVal.SelectNodes ("item");
				string[] saItem = new string[oItems.Count];
				for (int i = 0; i < saItem.Length; i++) {
					saItem [i] = oItems [i].InnerText;
				}
				return saItem;
			}
			string sText = oVal.InnerText;
			switch (sType) {
			case "uint16":
				return ushort.Parse (sText, CultureInfo.InvariantCulture);
			case "uint32":
				return uint.Parse (sText, CultureInfo.InvariantCulture);
			case "uint64":
				return ulong.Parse (sText, CultureInfo.InvariantCulture);
			case "boolean":
				return bool.Parse (sText);
			default:
				return sText;
			}
		}

		/// <summary>The instance's value element of the property, or null.</summary>
		private static XmlElement oValueElement (XmlElement oInst, string sName) {
			return (XmlElement)oInst.SelectSingleNode ("value[@name='" + sName + "']");
		}

		internal static void SetValue (XmlElement oInst, string sName, string sText) {
			XmlElement oVal = oValueElement (oInst, sName);
			if (oVal == null) {
				oVal = oInst.OwnerDocument.CreateElement ("value");
				oVal.SetAttribute ("name", sName);
				oInst.AppendChild (oVal);
			}
			oVal.InnerText = sText;
		}
	}

	public class ManagementBaseObject : IDisposable {
		internal readonly Dictionary<string, object> dcValue;
		private bool bDisposed;

		internal ManagementBaseObject (Dictionary<string, object> dcValue) {
			this.dcValue = dcValue;
		}

		public object this [string sName] {
			get {
				if (bDisposed) {
					throw new ObjectDisposedException (GetType ().Name);
				}
				object oVal;
				if (!dcValue.TryGetValue (sName, out oVal)) {
					throw new ManagementException (ManagementStatus.NotFound, "Not found");
				}
				return oVal;
			}
		}

		public void Dispose () {
			bDisposed = true;
		}
	}

	public class ManagementObject : ManagementBaseObject {
		private readonly string sScope;
		private readonly string sClass;
		private readonly int iIndex;		// 	クラス内のインスタンス位置

		internal ManagementObject (string sScope, string sClass, int iIndex, Dictionary<string, object> dcValue) : base (dcValue) {
			this.sScope = sScope;
			this.sClass = sClass;
			this.iIndex = iIndex;
		}

		/// <summary>
		/// MSFT_NetAdapter's methods, written back to the repository: Disable sets the Status of the
		/// adapter's device (CIM_LogicalDevice with the same PNPDeviceID) to "Error" and its
		/// MediaConnectState to 2 (disconnected); Enable sets Status "OK"; Lock and Unlock set
		/// AdminLocked; Restart disables and enables.
		/// </summary>
		public ManagementBaseObject InvokeMethod (string sMethod, ManagementBaseObject oIn, InvokeMethodOptions oOptions) {
			if (string.Compare (sClass, "MSFT_NetAdapter", true) != 0) {
				throw new ManagementException (ManagementStatus.InvalidMethod, "Invalid method " + sMethod);
			}
			XmlDocument oDoc = CRepository.oLoad ();
			XmlElement oInst = (XmlElement)CRepository.oClass (oDoc, sScope, sClass).SelectNodes ("instance") [iIndex];
			string sDevId = (string)this ["PNPDeviceID"];
			switch (sMethod) {
			case "Disable":
				SetDevice (oDoc, sDevId, "Error");
				CRepository.SetValue (oInst, "MediaConnectState", "2");
				break;
			case "Enable":
				SetDevice (oDoc, sDevId, "OK");
				break;
			case "Restart":
				// Disabled and enabled again: the link is down, the device is back.
				CRepository.SetValue (oInst, "MediaConnectState", "2");
				SetDevice (oDoc, sDevId, "OK");
				break;
			case "Lock":
				CRepository.SetValue (oInst, "AdminLocked", "true");
				break;
			case "Unlock":
				CRepository.SetValue (oInst, "AdminLocked", "false");
				break;
			default:
				throw new ManagementException (ManagementStatus.InvalidMethod, "Invalid method " + sMethod);
			}
			oDoc.Save (CRepository.sPath);
			Dictionary<string, object> dcOut = new Dictionary<string, object> ();
			dcOut ["ReturnValue"] = 0u;
			dcOut ["CmdletOutput"] = null;
			return new ManagementBaseObject (dcOut);
		}

		private static void SetDevice (XmlDocument oDoc, string sDevId, string sStatus) {
			XmlElement oCls = CRepository.oClass (oDoc, @"root\CIMV2", "CIM_LogicalDevice");
			foreach (XmlElement oInst in oCls.SelectNodes ("instance")) {
				if (string.Compare ((string)CRepository.oValue (oCls, oInst, "PNPDeviceID"), sDevId, true) == 0) {
					CRepository.SetValue (oInst, "Status", sStatus);
				}
			}
		}
	}

	/// <summary>
	/// A snapshot of the instances' values. Each enumeration hands out new objects, as WMI does,
	/// so disposing one found in an earlier loop does not spoil the next.
	/// </summary>
	public class ManagementObjectCollection : IEnumerable, IDisposable {
		private readonly string sScope;
		private readonly string sClass;
		private readonly List<KeyValuePair<int, Dictionary<string, object>>> loInst;

		internal ManagementObjectCollection (string sScope, string sClass, List<KeyValuePair<int, Dictionary<string, object>>> loInst) {
			this.sScope = sScope;
			this.sClass = sClass;
			this.loInst = loInst;
		}

		public int Count {
			get { return loInst.Count; }
		}

		public IEnumerator GetEnumerator () {
			foreach (KeyValuePair<int, Dictionary<string, object>> oKvp in loInst) {
				yield return new ManagementObject (sScope, sClass, oKvp.Key, oKvp.Value);
			}
		}

		/// <summary>
		/// Does nothing in this stub, while the public collection releases its underlying
		/// enumerator on Dispose.
		/// </summary>
		public void Dispose () {
		}

		/// <summary>Reads the instances that pass every "property IS NOT NULL" test, with the chosen properties (null: all).</summary>
		internal static ManagementObjectCollection oRead (string sScope, string sClass, List<string> lsSelect, List<string> lsNotNull) {
			XmlDocument oDoc = CRepository.oLoad ();
			XmlElement oCls = CRepository.oClass (oDoc, sScope, sClass);
			List<string> lsProp = CRepository.lsProperties (oCls);
			List<KeyValuePair<int, Dictionary<string, object>>> loInst = new List<KeyValuePair<int, Dictionary<string, object>>> ();
			int iIndex = 0;
			foreach (XmlElement oInst in oCls.SelectNodes ("instance")) {
				Dictionary<string, object> dcValue = new Dictionary<string, object> ();
				foreach (string sProp in lsProp) {
					dcValue [sProp] = CRepository.oValue (oCls, oInst, sProp);
				}
				bool bPass = true;
				foreach (string sProp in lsNotNull) {
					object oVal;
					if (!dcValue.TryGetValue (sProp, out oVal)) {
						throw new ManagementException (ManagementStatus.InvalidQuery, "Invalid query");
					}
					bPass &= oVal != null;
				}
				if (bPass) {
					if (lsSelect != null) {
						Dictionary<string, object> dcSel = new Dictionary<string, object> ();
						foreach (string sProp in lsSelect) {
							if (!dcValue.ContainsKey (sProp)) {
								throw new ManagementException (ManagementStatus.InvalidQuery, "Invalid query");
							}
							dcSel [sProp] = dcValue [sProp];
						}
						dcValue = dcSel;
					}
					loInst.Add (new KeyValuePair<int, Dictionary<string, object>> (iIndex, dcValue));
				}
				iIndex++;
			}
			return new ManagementObjectCollection (sScope, sClass, loInst);
		}
	}

	public class ManagementClass : IDisposable {
		private readonly string sScope;
		private readonly string sClass;
		private readonly PropertyDataCollection oProperties;

		public ManagementClass (string sScope, string sPath, ObjectGetOptions oOptions) {
			this.sScope = sScope;
			sClass = sPath;
			oProperties = new PropertyDataCollection (CRepository.lsProperties (CRepository.oClass (CRepository.oLoad (), sScope, sPath)));
		}

		public PropertyDataCollection Properties {
			get { return oProperties; }
		}

		public ManagementObjectCollection GetInstances () {
			return ManagementObjectCollection.oRead (sScope, sClass, null, new List<string> ());
		}

		public void Dispose () {
		}
	}

	/// <summary>Evaluates "SELECT * | a,b FROM class [WHERE p IS NOT NULL [AND q IS NOT NULL]...]".</summary>
	public class ManagementObjectSearcher : IDisposable {
		/// <summary>
		/// Only this narrow subset of WQL is parsed; any other query, such as one with a WHERE
		/// using = or LIKE, throws InvalidQuery here even though WMI accepts it.
		/// </summary>
		private static readonly Regex oQuery = new Regex (@"^\s*SELECT\s+(?<sel>\*|\w+(\s*,\s*\w+)*)\s+FROM\s+(?<cls>\w+)(\s+WHERE\s+(?<cond>\w+\s+IS\s+NOT\s+NULL(\s+AND\s+\w+\s+IS\s+NOT\s+NULL)*))?\s*$", RegexOptions.IgnoreCase);
		private readonly string sScope;
		private readonly string sQuery;

		public ManagementObjectSearcher (string sScope, string sQuery) : this (sScope, sQuery, new EnumerationOptions ()) {
		}

		/// <summary>
		/// The options are ignored here; the public searcher honours EnumerationOptions such as
		/// ReturnImmediately and Rewindable.
		/// </summary>
		public ManagementObjectSearcher (string sScope, string sQuery, EnumerationOptions oOptions) {
			this.sScope = sScope;
			this.sQuery = sQuery;
		}

		public ManagementObjectCollection Get () {
			Match oM = oQuery.Match (sQuery);
			if (!oM.Success) {
				throw new ManagementException (ManagementStatus.InvalidQuery, "Invalid query");
			}
			List<string> lsSelect = null;
			if (oM.Groups ["sel"].Value != "*") {
				lsSelect = new List<string> ();
				foreach (string sProp in oM.Groups ["sel"].Value.Split (',')) {
					lsSelect.Add (sProp.Trim ());
				}
			}
			List<string> lsNotNull = new List<string> ();
			foreach (Match oC in Regex.Matches (oM.Groups ["cond"].Value, @"(\w+)\s+IS\s+NOT\s+NULL", RegexOptions.IgnoreCase)) {
				lsNotNull.Add (oC.Groups [1].Value);
			}
			return ManagementObjectCollection.oRead (sScope, oM.Groups ["cls"].Value, lsSelect, lsNotNull);
		}

		public void Dispose () {
		}
	}
}
