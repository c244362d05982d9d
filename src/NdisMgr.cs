using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;

using log4net;
using Ndis = PcaUsa.Ndis;
using PcaUsa.Internet.IPHelper;
using PcaUsa.Rawether;
using PcaUsa.Rawether.Adapters;
using PcaUsa.Rawether.Exceptions;
using Driver = PcaUsa.Rawether.Drivers;

namespace Valsaza {
	/// <summary> This class implements the API presentation for interacting with the
	/// wireless media using the NDIS library.
	/// </summary>
	public class NdisMgr {
		public static readonly string ValsazaSsidName = "valsaza.net";
		public static string MacFilePath = null;

		private static readonly ILog _logger = LogManager.GetLogger(typeof(NdisMgr));

		/// <summary> This class implements a simple struct for holding
		/// a parsed MAC address, the SSID for the network, if present, and
		/// an indication whether or not this device is connected to the
		/// network that was in range when the MAC list was collected.
		/// </summary>
		public class MacAddressInfo {
			private string _mac;
			private string _ssid;
			private bool _isAssociated;
			private DateTime _createdTime;

			/// <returns> MAC address of the device that was detected
			/// </returns>
			public string Mac {
				get {
					return _mac;
				}
			}
			/// <returns> SSID of the wireless network
			/// </returns>
			public string Ssid {
				get {
					return _ssid;
				}
			}

			/// <returns> <code>true</code> is this device is connected to the network when the
			/// MAC address list was issued
			/// </returns>
			public bool IsAssociated {
				get {
					return _isAssociated;
				}
			}

			/// <returns> <code>Date</code> and time when this instance was created
			/// </returns>
			public DateTime CreatedTime {
				get {
					return _createdTime;
				}
			}

			/// <summary> Create a new MAC information instance.
			/// 
			/// </summary>
			/// <param name="mac">MAC address
			/// </param>
			/// <param name="ssid">SSID
			/// </param>
			/// <param name="isAssociated">isAssociated flag
			/// </param>
			public MacAddressInfo(string mac, string ssid, bool isAssociated) {
				_mac = mac;
				_ssid = ssid;
				_isAssociated = isAssociated;
				_createdTime = DateTime.Now;
			}
		}

		/// <summary> This method is the constructor for the manager.
		/// </summary>
		public NdisMgr(App app) {
			this._app = app;
		}

		/// <summary> Open the manager instance.
		/// </summary>
		public void Open() {
			// Check if already open
			if (IsOpen) {
				return ;
			}

			// Open the NDIS driver
			try {
				_ndisDriver = new Driver.PcaMprProtDriver();

				FindAdapters();
				_isOpen = true;
			} catch (Exception e) {
				_logger.Error(new ExceptionInfo(e));
				// On failure the adapters are closed and cleared, and _isOpen stays false, so a
				// later Open retries the whole search.
				if (_proximityAdapter != null) {
					try {
						_proximityAdapter.CloseAdapter();
					} catch {
					}
				}
				// The two fields can point to one adapter, so it is closed only once.
				if (_hotspotAdapter != null && _hotspotAdapter != _proximityAdapter) {
					try {
						_hotspotAdapter.CloseAdapter();
					} catch {
					}
				}
				_proximityAdapter = null;
				_hotspotAdapter = null;
			}
		}

		/// <summary>Close NDIS manager.
		/// </summary>
		/// <param name="closeStatus">Indicates the close status so that the appropriate
		/// resources can released for that state.    
		/// </param>
		public void Close(App.CloseStatus closeStatus) {
			// Check if already closed
			if (!IsOpen) {
				return ;
			}

			// Check if closing for suspend
			if (closeStatus == App.CloseStatus.Suspend) {
				// Just return.  No need to suspend NDIS since the context
				// will be destroyed.
				return ;
			}

			// If we are in adhoc mode, we need to restart the
			// wzcsvc service.
			if (IsAdHocMode) {
				StartWirelessConfigService();
				IsAdHocMode = false;
			}

			// Close and stop instances
			if (_proximityAdapter != null) {
				try {
					_proximityAdapter.CloseAdapter();
				} catch {
				}
			}
			if (_hotspotAdapter != null && _hotspotAdapter != _proximityAdapter) {
				try {
					_hotspotAdapter.CloseAdapter();
				} catch {
				}
			}
			_proximityAdapter = null;
			_hotspotAdapter = null;

			_isOpen = false;
		}

		/// <summary>Indicates if NDIS instance is open.
		/// </summary>
		/// <returns><code>true</code> if the instance is open,
		/// <code>false</code> otherwise
		/// </returns>
		public bool IsOpen {
			get {
				return _isOpen;
			}
		}

		/// <summary>Indicates that the environment is in AdHoc mode.
		/// </summary>
		public bool IsAdHocMode {
			get {
				return _isAdHocMode;
			}
			set {
				_isAdHocMode = value;
			}
		}

		/// <summary> This method indicates whether or not there is a proximity adapter
		/// available.
		/// 
		/// </summary>
		/// <returns> <code>true</code> if the proximity adapter is available.
		/// </returns>
		public bool HasProximityAdapter {
			get {
				return (_proximityAdapter != null);
			}
		}

		/// <summary> This method indicates whether or not there is a hotspot adapter
		/// available.
		/// 
		/// </summary>
		/// <returns> <code>true</code> if the hot spot adapter is available.
		/// </returns>
		public bool HasHotspotAdapter {
			get {
				return (_hotspotAdapter != null);
			}
		}

		/// <summary> This method indicates whether or not there is a hotspot adapter
		/// separate from the proximity adapter.
		/// </summary>
		/// <returns> <code>true</code> if there is a separate hotspot and
		/// proximity adapter
		/// </returns>
		public bool HasSeparateHotspotAndProximityAdapters {
			get {
				return (_proximityAdapter != null && _hotspotAdapter != null && _proximityAdapter != _hotspotAdapter);
			}
		}

		/// <summary> This method determines the SSID name of the network that the
		/// proximity adapter is currently tied-in to.
		/// 
		/// </summary>
		/// <returns> The SSID network name that the proximity adapter
		/// is currently connected to
		/// </returns>
		public string GetSsidName() {
			if (!HasProximityAdapter) {
				return null;
			}

			Ndis.NDIS_802_11_SSID ndisSsid = new Ndis.NDIS_802_11_SSID();

			try {
				// A nonzero status means the query failed and gives null, the same as when there
				// is no adapter.
				if (_proximityAdapter.QueryInformation(ndisSsid) != 0) {
					return null;
				}
			} catch (AdapterIOException e) {
				_logger.Debug(new ExceptionInfo(e));
				return null;
			}

			return ((string) ndisSsid.Ssid);
		}


		public void CreateAdHocSsid() {
			if (!HasProximityAdapter) {
				return ;
			}

			Ndis.NDIS_802_11_SSID ssid = new Ndis.NDIS_802_11_SSID();
			ssid.Ssid = ValsazaSsidName;

			try {
				// The order is infrastructure mode, then encryption, then SSID, so the SSID is set
				// only after the adapter is already in IBSS mode. A failure part way through is
				// only logged, which can leave the adapter partly set up.
				_proximityAdapter.SetInformation(Ndis.NDIS_802_11_NETWORK_INFRASTRUCTURE.Ndis802_11IBSS);
				_proximityAdapter.SetInformation(Ndis.NDIS_802_11_ENCRYPTION_STATUS.Ndis802_11EncryptionDisabled);
				_proximityAdapter.SetInformation(ssid);
			} catch (Exception e) {
				_logger.Debug(new ExceptionInfo(e));
			}
		}

		public void ExitAdHocMode() {
			// PresenceMgr is suspended while the service restarts and reopened afterwards. The
			// flag is cleared only after all three steps.
			_app.PresenceMgr.Close(App.CloseStatus.Suspend);
			StartWirelessConfigService();
			_app.PresenceMgr.Open();
			IsAdHocMode = false;
		}

		public void StartWirelessConfigService() {
			ProcessStartInfo pi = new ProcessStartInfo("net");
			pi.WindowStyle = ProcessWindowStyle.Hidden;
			pi.Arguments = "start wzcsvc";
			try {
				// WaitForExit blocks the caller until the net command exits. A failure to launch
				// it is logged, not thrown.
				using (Process process = Process.Start(pi)) {
					process.WaitForExit();
				}
			} catch (Exception e) {
				_logger.Error(new ExceptionInfo(e));
			}
		}

		public void StopWirelessConfigService() {
			ProcessStartInfo pi = new ProcessStartInfo("net");
			pi.WindowStyle = ProcessWindowStyle.Hidden;
			pi.Arguments = "stop wzcsvc";
			try {
				using (Process process = Process.Start(pi)) {
					process.WaitForExit();
				}
			} catch (Exception e) {
				_logger.Error(new ExceptionInfo(e));
			}
		}

		/// <summary> This method issues the start scan request to the
		/// media driver.
		/// </summary>
		public void StartScan() {
			if (!HasProximityAdapter) {
				return ;
			}

			try {
				// This only asks the driver to start a scan. Results are read later with
				// GetNearbyMACAddresses.
				_proximityAdapter.SetInformation(Ndis.Oid.OID_802_11_BSSID_LIST_SCAN);
			} catch (AdapterIOException e) {
				_logger.Debug(new ExceptionInfo(e));
			}
		}

		/// <summary> This method returns a list of nearby MAC addresses.
		/// 
		/// </summary>
		/// <returns> The list of nearby MAC address strings.  The strongest
		/// signal on the current network is marked as associated.  If the
		/// list cannot be obtained, null is returned.
		/// </returns>
		public MacAddressInfo[] GetNearbyMACAddresses() {
			// When MacFilePath is set, the file replaces the adapter scan completely, even if an
			// adapter is present.
			if (MacFilePath != null) {
				return GetMacsFromFile();
			}

			// No adapter gives an empty array, but a failed query gives null, so callers must
			// handle both.
			if (!HasProximityAdapter) {
				return new MacAddressInfo[0];
			}

			Ndis.BssidList queryBssidList = new Ndis.BssidList();

			try {
				if (_proximityAdapter.QueryInformation(queryBssidList) != 0) {
					return null;
				}
			} catch (AdapterIOException e) {
				_logger.Debug(new ExceptionInfo(e));
				return null;
			}

			// Reads the name through the App's manager, not this instance; when the name is null,
			// no entry is marked associated.
			string ssid = _app.NdisMgr.GetSsidName();
			int maxStrengthIdx = -1;
			int maxStrength = 0;
			int idx = 0;

			// The array is sized from NumberOfItems, so an empty scan gives an empty array rather
			// than null.
			MacAddressInfo[] macArray = new MacAddressInfo[(int)queryBssidList.NumberOfItems];

			// Locate and store BSSID address information
			try {
				// Each entry starts unassociated; only the strongest entry whose SSID equals the
				// current network name is flagged once the loop ends. With one SSID at RSSI -80
				// and -60, the -60 entry wins.
				foreach (Ndis.BssidListItem bssidItem in queryBssidList) {
					if (ssid != null && ssid.Equals(bssidItem.Ssid)) {
						// The -1 check lets the first match win even though maxStrength starts at
						// 0, since RSSI values are usually negative and would never beat 0.
						if (maxStrengthIdx == -1 || maxStrength < bssidItem.Rssi.RSSI) {
							maxStrengthIdx = idx;
							maxStrength = bssidItem.Rssi.RSSI;
						}
					}
					macArray[idx++] = new MacAddressInfo(bssidItem.MacAddress.ToString(), bssidItem.Ssid, false);
				}
				if (maxStrengthIdx != -1) {
					// MacAddressInfo has no setter, so the winning entry is rebuilt with the same
					// MAC and SSID and the flag set to true.
					macArray[maxStrengthIdx] = new MacAddressInfo(macArray[maxStrengthIdx].Mac, macArray[maxStrengthIdx].Ssid, true);
				}
			} catch (ArgumentException e) {
				_logger.Debug("bssid threw " + new ExceptionInfo(e));
				return null;
			}

			return macArray;
		}

		public IPAddress ProximityAdapterIPAddress {
			get {
				return GetAdapterIPAddress(_proximityAdapter);
			}
		}

		public IPAddress HotspotAdapterIPAddress {
			get {
				return GetAdapterIPAddress(_hotspotAdapter);
			}
		}

		public string AdaptersInfo {
			get {
				StringBuilder sb = new StringBuilder();
				sb.Append("Proximity Adapter" + StringUtils.NewLine);
				if (HasProximityAdapter) {
					try {
						sb.Append("   FriendlyName=" + _proximityAdapter.FriendlyName + StringUtils.NewLine);
						sb.Append("   Adhoc=" + IsAdHocMode + StringUtils.NewLine);
						IPAddress ip = ProximityAdapterIPAddress;
						if (ip != null) {
							sb.Append("   IPAddress=" + ip + StringUtils.NewLine);
						}
					} catch {
						sb.Append("   failed" + StringUtils.NewLine);
					}
				} else {
					sb.Append("   not present" + StringUtils.NewLine);
				}

				sb.Append("Hotspot Adapter" + StringUtils.NewLine);
				// Hotspot details are printed only when it is a separate adapter. A shared one
				// shows as not present.
				if (HasSeparateHotspotAndProximityAdapters) {
					try {
						sb.Append("   FriendlyName=" + _hotspotAdapter.FriendlyName + StringUtils.NewLine);
						IPAddress ip = HotspotAdapterIPAddress;
						if (ip != null) {
							sb.Append("   IPAddress=" + ip + StringUtils.NewLine);
						}
					} catch {
						sb.Append("   failed" + StringUtils.NewLine);
					}
				} else {
					sb.Append("   not present" + StringUtils.NewLine);
				}

				return sb.ToString();
			}
		}


		/// <summary>Find the adapters that we can work with.</summary>
		private void FindAdapters() {
			AdapterObject probeAdapter = null;
			AdapterObject hotspotAdapter = null;
			AdapterObject adapter = null;

			// First pass picks the proximity adapter. A wireless adapter already in IBSS (ad hoc)
			// mode wins at once and replaces any earlier pick. Otherwise the first wireless
			// adapter is kept and later ones are closed.
			foreach (BindingName dev in _ndisDriver.GetAdapterCollection()) {
				adapter = null;
				try {
					adapter = _ndisDriver.OpenAdapter(dev.DeviceName);
				} catch {
				}

				if (adapter != null && IsWirelessAdapter(adapter)) {
					// Starts from a value outside the enum, so a query that leaves it untouched
					// cannot look like IBSS.
					Ndis.NDIS_802_11_NETWORK_INFRASTRUCTURE networkType = unchecked((Ndis.NDIS_802_11_NETWORK_INFRASTRUCTURE) (-1));

					if (adapter.QueryInformation(ref networkType) == 0 && networkType == Ndis.NDIS_802_11_NETWORK_INFRASTRUCTURE.Ndis802_11IBSS) {
						if (probeAdapter != null) {
							probeAdapter.CloseAdapter();
						}
						probeAdapter = adapter;
						break;
					} else if (probeAdapter == null) {
						probeAdapter = adapter;
					} else {
						adapter.CloseAdapter();
					}
				} else if (adapter != null) {
					adapter.CloseAdapter();
				}
			}

			// Second pass takes the first adapter that opens and whose device name differs from
			// the proximity adapter's, wired or not. If there is none, the proximity adapter is
			// used for both roles.
			foreach (BindingName dev in _ndisDriver.GetAdapterCollection()) {
				adapter = null;

				try {
					adapter = _ndisDriver.OpenAdapter(dev.DeviceName);
				} catch {
				}

				if (adapter != null) {
					// Compares device names because each pass opens a new AdapterObject, so
					// reference equality would never match.
					if (probeAdapter == null || !(adapter.DeviceName.Equals(probeAdapter.DeviceName))) {
						hotspotAdapter = adapter;
						break;
					}
					adapter.CloseAdapter();
				}
			}

			// After this, a hotspot adapter exists whenever a proximity adapter does, and both
			// fields may hold the same object.
			if (hotspotAdapter == null) {
				hotspotAdapter = probeAdapter;
			}

			_proximityAdapter = probeAdapter;
			_hotspotAdapter = hotspotAdapter;
		}

		/// <summary> Determine if an adapter is a wireless adapter.
		/// This adapter is determined by examineing the adapter with an object
		/// identifier OID_802_11_SUPPORTED_RATES.
		/// </summary>
		/// <param name="adapter">Adapter to examine
		/// </param>
		/// <returns>True if the device is wireless device, false otherwise
		/// </returns>
		private bool IsWirelessAdapter(AdapterObject adapter) {
			try {
				Ndis.NDIS_802_11_SUPPORTED_RATES rates = new Ndis.NDIS_802_11_SUPPORTED_RATES();
				// An adapter counts as wireless when it answers the 802.11 supported-rates query
				// with status 0. Any exception counts as not wireless.
				return (adapter.QueryInformation(rates) == 0);
			} catch (Exception) {
			}

			return false;
		}

		/// <summary>Get the IP address for an adapter.</summary>
		private IPAddress GetAdapterIPAddress(AdapterObject adapter) {
			try {
				// A null adapter throws here, and the catch logs it and returns null.
				IPAdapterInfo ipAdapterInfo = IPHelper.GetIPAdapterInfo(adapter.EthernetCurrentAddress);

				if (ipAdapterInfo == null) {
					return null;
				}

				if (ipAdapterInfo.IPAddressList.Count == 0) {
					return null;
				}

				// Only the first address in the list is returned. An adapter with no IP address
				// gives null.
				return ((IPAddressTuple) ipAdapterInfo.IPAddressList[0]).Address;
			} catch (Exception e) {
				_logger.Error(new ExceptionInfo(e));
				return null;
			}
		}

		private MacAddressInfo[] GetMacsFromFile() {
			TextReader reader = null;
			try {
				reader = File.OpenText(MacFilePath);
				IList macs = new ArrayList();
				string line;
				while ((line = reader.ReadLine()) != null) {
					// Blank lines are skipped. Each other line is one MAC entry with an empty SSID
					// and no association.
					if (line.Length != 0) {
						macs.Add(line);
					}
				}
				MacAddressInfo[] mai = new MacAddressInfo[macs.Count];
				for (int i = 0; i < macs.Count; i++) {
					mai[i] = new MacAddressInfo((string) macs[i], "", false);
				}
				return mai;
			} catch {
				return new MacAddressInfo[0];
			} finally {
				try {
					// reader stays null if opening the file fails, and the empty catch absorbs the
					// resulting exception.
					reader.Close();
				} catch {
				}
			}
		}

		private App _app;
		// Indicates open indication
		private bool _isOpen;

		// Indicates adhoc mode
		private bool _isAdHocMode;

		// NDIS driver instance
		private Driver.DriverObject _ndisDriver;

		//
		// NDIS wireless media instances
		private AdapterObject _hotspotAdapter;
		private AdapterObject _proximityAdapter;
	}
}
