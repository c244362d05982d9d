// Device stand-in for the PcaUsa Rawether NDIS driver and its .NET binding: not the real
// driver or binding; one simulated wireless adapter, written from Valsaza's callers (NdisMgr).
using System;
using System.Collections;
using System.Net.NetworkInformation;

using PcaUsa.Ndis;
using PcaUsa.Rawether.Adapters;
using PcaUsa.Rawether.Exceptions;

namespace PcaUsa.Rawether {
	/// <summary>Names an adapter the driver is bound to.</summary>
	public class BindingName {
		private string _deviceName;

		public BindingName(string deviceName) {
			_deviceName = deviceName;
		}

		public string DeviceName {
			get {
				return _deviceName;
			}
		}
	}
}

namespace PcaUsa.Rawether.Exceptions {
	/// <summary>A request to an adapter failed.</summary>
	public class AdapterIOException : Exception {
		public AdapterIOException(string message) : base(message) {
		}
	}
}

namespace PcaUsa.Rawether.Drivers {
	/// <summary>A protocol driver that adapters are opened through.</summary>
	public abstract class DriverObject {
		public abstract ICollection GetAdapterCollection();

		public abstract AdapterObject OpenAdapter(string deviceName);
	}

	/// <summary>The driver, bound here to the one simulated wireless adapter.</summary>
	public class PcaMprProtDriver : DriverObject {
		public override ICollection GetAdapterCollection() {
			return new BindingName[] { new BindingName(SimulatedAdapter.DeviceName) };
		}

		public override AdapterObject OpenAdapter(string deviceName) {
			if (!SimulatedAdapter.DeviceName.Equals(deviceName)) {
				throw new AdapterIOException("No adapter " + deviceName);
			}
			return new AdapterObject();
		}
	}
}

namespace PcaUsa.Rawether.Adapters {
	/// <summary>The state of the simulated wireless adapter, kept for this process: what is set
	/// on it stays until it is set again.</summary>
	internal static class SimulatedAdapter {
		internal static readonly string DeviceName = "\\DEVICE\\{8C5B2F6A-3D1E-4A7B-9C20-5A1D0E7F4B31}";
		internal static readonly string FriendlyName = "Simulated Wireless Adapter";
		internal static readonly PhysicalAddress EthernetAddress = new PhysicalAddress(new byte[] { 0x02, 0x00, 0x5A, 0x11, 0x00, 0x01 });
		// 802.11b/g rates in units of 500 kbit/s, the basic ones with the high bit set
		internal static readonly byte[] SupportedRates = { 0x82, 0x84, 0x8B, 0x96, 0x0C, 0x12, 0x18, 0x24 };

		internal static NDIS_802_11_NETWORK_INFRASTRUCTURE Mode = NDIS_802_11_NETWORK_INFRASTRUCTURE.Ndis802_11Infrastructure;
		internal static NDIS_802_11_ENCRYPTION_STATUS EncryptionStatus = NDIS_802_11_ENCRYPTION_STATUS.Ndis802_11EncryptionDisabled;
		// The SSID of the network the adapter is in; empty when it is in none
		internal static string Ssid = "";
	}

	/// <summary>An open handle on the simulated wireless adapter. Queries answer with status 0;
	/// a request on a closed handle throws AdapterIOException.</summary>
	public class AdapterObject {
		private bool _isOpen = true;

		public string DeviceName {
			get {
				return SimulatedAdapter.DeviceName;
			}
		}

		public string FriendlyName {
			get {
				return SimulatedAdapter.FriendlyName;
			}
		}

		public PhysicalAddress EthernetCurrentAddress {
			get {
				return SimulatedAdapter.EthernetAddress;
			}
		}

		public void CloseAdapter() {
			_isOpen = false;
		}

		public int QueryInformation(NDIS_802_11_SUPPORTED_RATES rates) {
			CheckOpen();
			rates.Rates = (byte[]) SimulatedAdapter.SupportedRates.Clone();
			return 0;
		}

		public int QueryInformation(ref NDIS_802_11_NETWORK_INFRASTRUCTURE mode) {
			CheckOpen();
			mode = SimulatedAdapter.Mode;
			return 0;
		}

		public int QueryInformation(NDIS_802_11_SSID ssid) {
			CheckOpen();
			ssid.Ssid = SimulatedAdapter.Ssid;
			return 0;
		}

		public int QueryInformation(BssidList list) {
			CheckOpen();
			// The simulated radio hears no access point.
			list.Items.Clear();
			return 0;
		}

		public void SetInformation(NDIS_802_11_NETWORK_INFRASTRUCTURE mode) {
			CheckOpen();
			// A change of mode leaves the network the adapter was in.
			SimulatedAdapter.Mode = mode;
			SimulatedAdapter.Ssid = "";
		}

		public void SetInformation(NDIS_802_11_ENCRYPTION_STATUS status) {
			CheckOpen();
			SimulatedAdapter.EncryptionStatus = status;
		}

		public void SetInformation(NDIS_802_11_SSID ssid) {
			CheckOpen();
			// In IBSS mode the adapter starts (or joins) the ad hoc network of that name. In
			// infrastructure mode it would associate with an access point of that name, and the
			// scan lists none, so it stays in no network.
			if (SimulatedAdapter.Mode == NDIS_802_11_NETWORK_INFRASTRUCTURE.Ndis802_11IBSS) {
				SimulatedAdapter.Ssid = ssid.Ssid;
			} else {
				SimulatedAdapter.Ssid = "";
			}
		}

		public void SetInformation(Oid oid) {
			CheckOpen();
			if (oid != Oid.OID_802_11_BSSID_LIST_SCAN) {
				throw new AdapterIOException("Unsupported OID " + oid);
			}
			// The scan finds nothing to record: QueryInformation(BssidList) reports no access point.
		}

		private void CheckOpen() {
			if (!_isOpen) {
				throw new AdapterIOException("Adapter " + SimulatedAdapter.DeviceName + " is closed");
			}
		}
	}
}
