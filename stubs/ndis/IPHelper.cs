// Device stand-in for the PcaUsa IP helper binding: not the real IP helper; it knows the one
// simulated wireless adapter of the Rawether stand-in, written from Valsaza's callers (NdisMgr).
using System.Collections;
using System.Net;
using System.Net.NetworkInformation;

using PcaUsa.Rawether.Adapters;

namespace PcaUsa.Internet.IPHelper {
	public class IPAddressTuple {
		private IPAddress _address;

		public IPAddressTuple(IPAddress address) {
			_address = address;
		}

		public IPAddress Address {
			get {
				return _address;
			}
		}
	}

	public class IPAdapterInfo {
		private IList _ipAddressList = new ArrayList();

		public IList IPAddressList {
			get {
				return _ipAddressList;
			}
		}
	}

	public class IPHelper {
		/// <summary>The IP settings of the adapter with that Ethernet address, or null when no
		/// adapter has it. The simulated adapter is bound to 127.0.0.1.</summary>
		public static IPAdapterInfo GetIPAdapterInfo(PhysicalAddress ethernetAddress) {
			if (!SimulatedAdapter.EthernetAddress.Equals(ethernetAddress)) {
				return null;
			}
			IPAdapterInfo info = new IPAdapterInfo();
			info.IPAddressList.Add(new IPAddressTuple(IPAddress.Loopback));
			return info;
		}
	}
}
