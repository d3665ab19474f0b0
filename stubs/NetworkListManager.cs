// Stand-in for the Windows API Code Pack's network list manager (Microsoft.WindowsAPICodePack.Net),
// which reaches Windows' Network List Manager over COM, a host Mono does not have. Only what
// RestartNet calls is here; the connectivity is computed from this machine's real interfaces.
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Microsoft.WindowsAPICodePack.Net {
	/// <summary>Windows' NLM_CONNECTIVITY flags.</summary>
	[Flags]
	public enum ConnectivityStates {
		None = 0,
		IPv4NoTraffic = 0x1,
		IPv6NoTraffic = 0x2,
		IPv4Subnet = 0x10,
		IPv4LocalNetwork = 0x20,
		IPv4Internet = 0x40,
		IPv6Subnet = 0x100,
		IPv6LocalNetwork = 0x200,
		IPv6Internet = 0x400
	}

	public static class NetworkListManager {
		/// <summary>
		/// Read on each call, per address family, over the interfaces that are up and not loopback:
		/// a default gateway gives Internet, an address without a gateway LocalNetwork, only a
		/// link-local address Subnet, an interface with no address of the family NoTraffic, and no
		/// such interface None. The best state of any interface counts.
		/// </summary>
		public static ConnectivityStates Connectivity {
			get {
				int iV4 = 0;
				int iV6 = 0;
				foreach (NetworkInterface oNi in NetworkInterface.GetAllNetworkInterfaces ()) {
					if (oNi.OperationalStatus != OperationalStatus.Up || oNi.NetworkInterfaceType == NetworkInterfaceType.Loopback) {
						continue;
					}
					IPInterfaceProperties oProp = oNi.GetIPProperties ();
					iV4 = Math.Max (iV4, iLevel (oProp, AddressFamily.InterNetwork, false));
					iV6 = Math.Max (iV6, iLevel (oProp, AddressFamily.InterNetworkV6, bIPv6DefaultRoute (oNi.Name)));
				}
				ConnectivityStates[] eaV4 = { ConnectivityStates.None, ConnectivityStates.IPv4NoTraffic, ConnectivityStates.IPv4Subnet, ConnectivityStates.IPv4LocalNetwork, ConnectivityStates.IPv4Internet };
				ConnectivityStates[] eaV6 = { ConnectivityStates.None, ConnectivityStates.IPv6NoTraffic, ConnectivityStates.IPv6Subnet, ConnectivityStates.IPv6LocalNetwork, ConnectivityStates.IPv6Internet };
				return eaV4 [iV4] | eaV6 [iV6];
			}
		}

		/// <summary>1 NoTraffic, 2 Subnet, 3 LocalNetwork, 4 Internet.</summary>
		private static int iLevel (IPInterfaceProperties oProp, AddressFamily eFamily, bool bGateway) {
			if (bGateway) {
				return 4;
			}
			foreach (GatewayIPAddressInformation oGw in oProp.GatewayAddresses) {
				if (oGw.Address.AddressFamily == eFamily && !oGw.Address.Equals (eFamily == AddressFamily.InterNetwork ? System.Net.IPAddress.Any : System.Net.IPAddress.IPv6Any)) {
					return 4;
				}
			}
			int iBest = 1;
			foreach (UnicastIPAddressInformation oAddr in oProp.UnicastAddresses) {
				if (oAddr.Address.AddressFamily != eFamily) {
					continue;
				}
				byte[] baAddr = oAddr.Address.GetAddressBytes ();
				bool bLinkLocal = eFamily == AddressFamily.InterNetwork ? baAddr [0] == 169 && baAddr [1] == 254 : oAddr.Address.IsIPv6LinkLocal;
				iBest = Math.Max (iBest, bLinkLocal ? 2 : 3);
			}
			return iBest;
		}

		/// <summary>
		/// Mono lists only IPv4 gateways, so Linux's IPv6 routing table is read for a default route
		/// with a next hop on the interface.
		/// </summary>
		private static bool bIPv6DefaultRoute (string sInterface) {
			const string csRoute = "/proc/net/ipv6_route";
			if (!File.Exists (csRoute)) {
				return false;
			}
			foreach (string sLine in File.ReadAllLines (csRoute)) {
				string[] saField = sLine.Split (new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				if (saField.Length == 10 && saField [9] == sInterface && saField [1] == "00" && saField [0].Trim ('0') == "" && saField [4].Trim ('0') != "") {
					return true;
				}
			}
			return false;
		}
	}
}
