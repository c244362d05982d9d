// Device stand-in for the PcaUsa Rawether NDIS driver's .NET binding (the NDIS 802.11 types):
// not the real binding; for one simulated wireless adapter, written from Valsaza's callers (NdisMgr).
using System.Collections;
using System.Net.NetworkInformation;

namespace PcaUsa.Ndis {
	public enum Oid : uint {
		OID_802_11_BSSID_LIST_SCAN = 0x0D01011A
	}

	public enum NDIS_802_11_NETWORK_INFRASTRUCTURE {
		Ndis802_11IBSS = 0,
		Ndis802_11Infrastructure = 1
	}

	public enum NDIS_802_11_ENCRYPTION_STATUS {
		Ndis802_11EncryptionDisabled = 1
	}

	public class NDIS_802_11_SSID {
		public string Ssid;
	}

	public class NDIS_802_11_SUPPORTED_RATES {
		public byte[] Rates;
	}

	public struct NDIS_802_11_RSSI {
		public int RSSI;
	}

	/// <summary>One access point a scan found.</summary>
	public class BssidListItem {
		public PhysicalAddress MacAddress;
		public string Ssid;
		public NDIS_802_11_RSSI Rssi;
	}

	/// <summary>The access points of the last scan.</summary>
	public class BssidList : IEnumerable {
		internal readonly ArrayList Items = new ArrayList();

		public uint NumberOfItems {
			get {
				return (uint) Items.Count;
			}
		}

		public IEnumerator GetEnumerator() {
			return Items.GetEnumerator();
		}
	}
}
