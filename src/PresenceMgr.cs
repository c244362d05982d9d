/*
 * Tracks which other Valsaza users are present by merging two sources: DNS-SD service discovery
 * through the Rendezvous DNSService wrapper, and presence stanzas from the Jabber room run by
 * JabberMgr. Open publishes this user's own record (ID, display name, availability, tag line,
 * match profile, timestamp), starts browsing for the same service type and subscribes to Jabber
 * events, and Close undoes these in reverse order. Browse replies start resolves, resolve replies
 * decode the TXT record, and both that path and Jabber presence feed OnFoundUser, which adds,
 * updates or revives User objects. Callbacks that arrive off the application's main thread are
 * re-invoked on it before they touch the shared hashtables. Users that go away are parked in a
 * removed-users table for up to MaxRemovedUserMinutes, so a returning user gets its old object
 * back.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Net;
using System.ServiceProcess;
using System.Text;
using Thread = System.Threading.Thread;
using log4net;
using Rendezvous;

namespace Valsaza {

	/// <summary>
	/// Every handler that changes the user tables first moves itself onto _app.MainThread, so the
	/// hashtables are only read and written from that thread.
	/// </summary>
	public class PresenceMgr {

		#region Fields and Properties

		/// <summary>
		/// DNS-SD service type used both to register this instance and to browse for peers, so
		/// every peer must use the same string.
		/// </summary>
		public static readonly string ValsazaServiceType = "_valsaza._tcp";
		/// <summary>
		/// Compared with TotalMinutes using a strict greater-than, so a user removed exactly 60
		/// minutes ago is still kept and can be revived.
		/// </summary>
		public static readonly int MaxRemovedUserMinutes = 60;
		/// <summary>
		/// Display names that RendezvousService looks for; the Bonjour one is checked first.
		/// </summary>
		public static readonly string ValsazaRendezvousServiceName = "Valsaza mDNSResponder";
		public static readonly string AppleRendezvousServiceName = "Bonjour Service";

		/// <summary>
		/// When true, OnBrowseReply drops every browse result, so mDNS neither adds nor removes
		/// users; the Jabber path is unaffected.
		/// </summary>
		public static bool IsBonjourBrowserDisabled = false;

		/// <summary>
		/// Selects what DisplayName returns; None gives an empty string.
		/// </summary>
		public enum NameType { None = 0, Username = 1, FullName = 2 };
		public static NameType[] NameTypeValues = { NameType.None, NameType.Username, NameType.FullName };

		private static readonly ILog _logger = LogManager.GetLogger(typeof(PresenceMgr));
		/// <summary>
		/// Number of attempts each DNSService wrapper makes when the call throws
		/// DNSServiceException.
		/// </summary>
		private static readonly int MaxDNSServiceTries = 3;

		private App _app;

		/// <summary>
		/// Current users, keyed by the int Valsaza ID. A user sits in at most one of _users and
		/// _removedUsers, because AddUser drops it from the removed table and RemoveUser drops it
		/// from this one.
		/// </summary>
		private Hashtable _users = new Hashtable();
		private Hashtable _removedUsers = new Hashtable();

		/// <summary>
		/// Browse status only moves between Stopped and Started, since there is no confirming reply
		/// for browsing.
		/// </summary>
		private DNSService.ServiceRef _browseRef;
		private RendezvousStatus _browseStatus = RendezvousStatus.Stopped;
		/// <summary>
		/// Publish status is Starting after a successful register call and becomes Started only
		/// when OnPublishReply reports no error.
		/// </summary>
		private DNSService.ServiceRef _publishRef;
		private RendezvousStatus _publishStatus = RendezvousStatus.Stopped;
		/// <summary>
		/// Pending service resolves per user ID; an entry here stops OnBrowseReply from starting a
		/// second resolve for the same ID until RemoveUser or StopBrowsing clears it.
		/// </summary>
		private Hashtable _resolveServiceRefs = new Hashtable();
		/// <summary>
		/// Pending address queries per user ID; OnResolveAddressReply compares these by reference
		/// to find which user a reply belongs to.
		/// </summary>
		private Hashtable _resolveAddressRefs = new Hashtable();

		/// <summary>
		/// The delegate instances are kept so that Close can unsubscribe the exact objects Open
		/// subscribed.
		/// </summary>
		private JabberMgr.PresenceHandler _onJabberPresence;
		private JabberMgr.StateChangedHandler _onJabberStateChanged;

		/// <summary>
		/// DateTime.Now.Ticks of the last publish or update; it travels in the record so receivers
		/// can discard older presence.
		/// </summary>
		private long _presenceTimeStamp = 0;

		/// <summary>
		/// Set only at the end of a fully successful Open; every callback checks IsOpen so that
		/// replies arriving after Close are ignored.
		/// </summary>
		private bool _isOpen = false;

		private enum RendezvousStatus { Stopped, Starting, Started };

		/// <summary>
		/// Scans the installed services twice, so a Bonjour service wins even when the Valsaza
		/// service appears earlier in the list; returns null if neither display name is found.
		/// </summary>
		public static ServiceController RendezvousService
		{
			get
			{
				foreach (ServiceController serviceController in ServiceController.GetServices())
				{
					if (AppleRendezvousServiceName.Equals(serviceController.DisplayName))
					{
						return serviceController;
					}
				}
				foreach (ServiceController serviceController in ServiceController.GetServices())
				{
					if (ValsazaRendezvousServiceName.Equals(serviceController.DisplayName))
					{
						return serviceController;
					}
				}
				return null;
			}
		}

		#endregion

		#region Constructor

		public PresenceMgr(App app) {
			_app = app;
		}

		#endregion

		#region Open/Close Methods

		/// <summary>
		/// Calling it again while open does nothing. Publishing starts first, and if browsing then
		/// fails, publishing is stopped again, so a failed Open leaves no half-started state, no
		/// Jabber handlers attached and IsOpen false; the caller may simply retry.
		/// </summary>
		public void Open() {
			if (IsOpen) {
				return;
			}
			if (!StartPublishing()) {
				return;
			}
			if (!StartBrowsing()) {
				StopPublishing();
				return;
			}
			_onJabberPresence = new JabberMgr.PresenceHandler(OnJabberConnectionPresence);
			_onJabberStateChanged = new JabberMgr.StateChangedHandler(OnJabberConnectionStateChanged);
			_app.JabberMgr.OnPresence += _onJabberPresence;
			_app.JabberMgr.OnStateChanged += _onJabberStateChanged;
			_isOpen = true;
		}

		/// <summary>
		/// Unsubscribes Jabber before stopping DNS work so no new presence arrives mid-teardown.
		/// OnUserRemoved is raised for each current user unless the app is exiting. The removed
		/// table is cleared as well, so after a reopen previously seen users get new User objects.
		/// </summary>
		public void Close(App.CloseStatus closeStatus) {
			if (!IsOpen) {
				return;
			}
			_app.JabberMgr.OnPresence -= _onJabberPresence;
			_app.JabberMgr.OnStateChanged -= _onJabberStateChanged;
			StopBrowsing();
			StopPublishing();
			if(closeStatus != App.CloseStatus.Exit && OnUserRemoved != null) {
				foreach(User user in _users.Values) {
					OnUserRemoved(user);
				}
			}
			_users.Clear();
			_removedUsers.Clear();
			_isOpen = false;
		}

		public bool IsOpen {
			get {
				return _isOpen;
			}
		}

		public long PresenceTimeStamp {
			get {
				return _presenceTimeStamp;
			}
		}

		#endregion

		#region User Presence Setters and Getters

		/// <summary>
		/// The setter ignores values outside the AcceptAll..BlockAll range and unchanged values.
		/// The new value is stored before UpdatePresence runs, because the published record reads
		/// it back through this getter.
		/// </summary>
		public int Availability {
			get {
				return _app.SettingsMgr.Availability;
			}
			set {
				if (value < SettingsMgr.AcceptAllAvailability || value > SettingsMgr.BlockAllAvailability || value == _app.SettingsMgr.Availability) {
					return;
				}
				_app.SettingsMgr.Availability = value;
				if (OnAvailabilityChanged != null) {
					OnAvailabilityChanged();
				}
				if(IsOpen) {
					UpdatePresence();
				}
			}
		}

		public string TagLine {
			get {
				return _app.SettingsMgr.TagLine;
			}
			// An unchanged value returns without raising OnTagLineChanged or republishing.
			set {
				if (_app.SettingsMgr.TagLine.Equals(value)) {
					return;
				}
				_app.SettingsMgr.TagLine = value;
				if (OnTagLineChanged != null) {
					OnTagLineChanged();
				}
				if(IsOpen) {
					UpdatePresence();
				}
			}
		}

		public NameType DisplayNameType {
			get {
				return _app.SettingsMgr.DisplayNameType;
			}
			// Same pattern as the other setters: store, notify listeners, then republish only
			// while open.
			set {
				if (_app.SettingsMgr.DisplayNameType == value) {
					return;
				}
				_app.SettingsMgr.DisplayNameType = value;
				if (OnDisplayNameTypeChanged != null) {
					OnDisplayNameTypeChanged();
				}
				if(IsOpen) {
					UpdatePresence();
				}
			}
		}

		/// <summary>
		/// Username comes from settings, FullName from DataMgr, and any other NameType gives an
		/// empty string.
		/// </summary>
		public string DisplayName {
			get {
				if (DisplayNameType == NameType.Username) {
					return _app.SettingsMgr.Username;
				}
				if (DisplayNameType == NameType.FullName) {
					return _app.DataMgr.FullName;
				}
				return "";
			}
		}

		public int MatchProfileID {
			get {
				return _app.SettingsMgr.MatchProfileID;
			}
			// An unchanged ID returns early; otherwise the value is stored before UpdatePresence
			// so the new record carries it.
			set {
				if (_app.SettingsMgr.MatchProfileID == value) {
					return;
				}
				_app.SettingsMgr.MatchProfileID = value;
				if (OnMatchProfileChanged != null) {
					OnMatchProfileChanged();
				}
				if(IsOpen) {
					UpdatePresence();
				}
			}
		}

		#endregion

		#region Query Methods

		/// <summary>
		/// Returns the hashtable's live Values view, not a copy, so adding or removing users while
		/// a caller enumerates it makes the enumerator fail; OnJabberConnectionStateChanged
		/// collects users first for this reason.
		/// </summary>
		public ICollection Users {
			get {
				return _users.Values;
			}
		}

		/// <summary>
		/// Returns null for an unknown ID; users sitting in the removed table are not found here.
		/// </summary>
		public User GetUserByID(int id) {
			return (User)_users[id];
		}

		/// <summary>
		/// Starts a DNS query for the user's host with record type 1 and class 1 (an A record in
		/// the IN class). If it starts, any earlier pending query for the same user is disposed and
		/// replaced, so only the latest reply can be matched in OnResolveAddressReply; if it fails,
		/// nothing changes.
		/// </summary>
		public void ResolveIPAddressForUser(User user) {
			DNSService.ServiceRef serviceRef = DNSServiceQueryRecord(0, 0, user.RendezvousHostName, 1, 1, new DNSService.QueryRecordReply(OnResolveAddressReply));
			if (serviceRef != null) {
				if (_resolveAddressRefs[user.ID] != null) {
					((DNSService.ServiceRef)_resolveAddressRefs[user.ID]).Dispose();
				}
				_resolveAddressRefs[user.ID] = serviceRef;
			}
		}

		#endregion

		#region Rendezvous Service Methods

		/// <summary>
		/// Status goes straight to Started on success because browsing has no registration reply to
		/// wait for.
		/// </summary>
		private bool StartBrowsing() {
			_logger.Debug("browser starting");
			_browseRef = DNSServiceBrowse(0, 0, ValsazaServiceType, null, new DNSService.BrowseReply(OnBrowseReply));
			if (_browseRef != null) {
				_browseStatus = RendezvousStatus.Started;
			}
			return (_browseRef != null);
		}

		/// <summary>
		/// Also disposes all pending resolve and address queries, since they exist only because of
		/// browse results.
		/// </summary>
		private void StopBrowsing() {
			if (_browseStatus == RendezvousStatus.Started) {
				_logger.Debug("browser stopping");
				_browseStatus = RendezvousStatus.Stopped;
				_browseRef.Dispose();
				_browseRef = null;
				foreach (DNSService.ServiceRef resolveRef in _resolveServiceRefs.Values) {
					resolveRef.Dispose();
				}
				_resolveServiceRefs.Clear();
				foreach (DNSService.ServiceRef addressRef in _resolveAddressRefs.Values) {
					addressRef.Dispose();
				}
				_resolveAddressRefs.Clear();
			}
		}

		/// <summary>
		/// The timestamp is refreshed before the record is built so the record carries it. Returns
		/// false when registration could not start, which makes Open abort.
		/// </summary>
		private bool StartPublishing() {
			_logger.Debug("publisher starting");
			_presenceTimeStamp = DateTime.Now.Ticks;
			ValsazaTextRecord textRecord = new ValsazaTextRecord(
				_app.DataMgr.ValsazaID, 
				DisplayName, 
				Availability, 
				TagLine, 
				MatchProfileID, 
				PresenceTimeStamp);
			// DNSService.Register takes the port in network byte order, so it is swapped here; for
			// example, 5298 (0x14B2) is passed as 0xB214 on a little-endian host. The instance
			// name is the numeric Valsaza ID, which browsers parse back with Int32.Parse.
			_publishRef = DNSServiceRegister(0, 0, _app.DataMgr.ValsazaID.ToString(), ValsazaServiceType, null, null, (ushort)IPAddress.HostToNetworkOrder((short)_app.ChatMgr.ServicePort), textRecord.ToData(), new DNSService.RegisterReply(OnPublishReply));
			if (_publishRef != null) {
				_publishStatus = RendezvousStatus.Starting;
			}
			return (_publishRef != null);
		}

		/// <summary>
		/// Stops in both Starting and Started, so a registration still awaiting its reply is
		/// cancelled too.
		/// </summary>
		private void StopPublishing() {
			if (_publishStatus == RendezvousStatus.Starting || _publishStatus == RendezvousStatus.Started) {
				_logger.Debug("publisher stopping");
				_publishStatus = RendezvousStatus.Stopped;
				_publishRef.Dispose();
				_publishRef = null;
			}
		}

		/// <summary>
		/// A new timestamp is taken on every call, even when nothing is published. Passing a null
		/// record ref updates the registration's primary TXT record in place; the room presence is
		/// then resent if the Jabber connection has entered the room.
		/// </summary>
		private void UpdatePresence() {
			_presenceTimeStamp = DateTime.Now.Ticks;
			if (_publishRef != null) {
				ValsazaTextRecord textRecord = new ValsazaTextRecord(
					_app.DataMgr.ValsazaID, 
					DisplayName, 
					Availability, 
					TagLine, 
					MatchProfileID, 
					PresenceTimeStamp);
				DNSServiceUpdateRecord(_publishRef, null, 0, textRecord.ToData(), 0);
			}
			if (_app.JabberMgr.State == JabberMgr.JabberState.EnteredRoom) {
				_app.JabberMgr.UpdateRoomPresence(null);
			}
		}

		#endregion

		#region DNSService Callbacks

		/// <summary>
		/// Untyped overload used as the MethodCallInvoker target when marshaling to the main
		/// thread; it unpacks the array in the same order the typed overload packs it.
		/// </summary>
		private void OnPublishReply(object[] args) {
			OnPublishReply((DNSService.ServiceRef)args[0], (DNSService.ServiceFlags)args[1], (DNSService.ErrorCode)args[2], (string)args[3], (string)args[4], (string)args[5]);
		}

		/// <summary>
		/// A reply for a ref other than the current _publishRef is disposed and ignored. On an
		/// error the registration is dropped, but IsOpen stays true, so the app keeps running
		/// without a published record until Close and Open.
		/// </summary>
		private void OnPublishReply(DNSService.ServiceRef publishRef, DNSService.ServiceFlags flags, DNSService.ErrorCode errorCode, string name, string type, string domain) {
			if (!IsOpen) {
				return;
			}
			if (Thread.CurrentThread != _app.MainThread) {
				_app.MainForm.ControlInvoker.Invoke(new MethodCallInvoker(OnPublishReply), new object[] { publishRef, flags, errorCode, name, type, domain });
				return;
			}
			if (publishRef != _publishRef) {
				publishRef.Dispose();
				return;
			}
			_logger.Debug("OnPublishReply: error=" + errorCode + " name=" + name + " type=" + type + " domain=" + domain);
			if (errorCode == DNSService.ErrorCode.NoError) {
				if (_publishStatus == RendezvousStatus.Starting) {
					_publishStatus = RendezvousStatus.Started;
				}
			} else {
				_publishStatus = RendezvousStatus.Stopped;
				_publishRef.Dispose();
				_publishRef = null;
			}
		}

		private void OnBrowseReply(object[] args) {
			OnBrowseReply((DNSService.ServiceRef)args[0], (DNSService.ServiceFlags)args[1], (int)args[2], (DNSService.ErrorCode)args[3], (string)args[4], (string)args[5], (string)args[6]);
		}

		/// <summary>
		/// The instance name is the peer's numeric ID, as published by StartPublishing. An Add
		/// result starts at most one resolve per ID; a removal takes away only that interface, and
		/// the user is removed once no interface and no Jabber presence remain.
		/// </summary>
		private void OnBrowseReply(DNSService.ServiceRef browseRef, DNSService.ServiceFlags flags, int interfaceIndex, DNSService.ErrorCode errorCode, string name, string type, string domain) {
			if (!IsOpen) {
				return;
			}
			if(IsBonjourBrowserDisabled) {
				return;
			}
			if (Thread.CurrentThread != _app.MainThread) {
				_app.MainForm.ControlInvoker.Invoke(new MethodCallInvoker(OnBrowseReply), new object[] { browseRef, flags, interfaceIndex, errorCode, name, type, domain });
				return;
			}
			if (browseRef != _browseRef) {
				browseRef.Dispose();
				return;
			}
			_logger.Debug("OnBrowseReply: flags=" + flags + " error=" + errorCode + " ii=" + interfaceIndex + " name=" + name + " type=" + type + " domain=" + domain);
			if (errorCode != DNSService.ErrorCode.NoError) {
				return;
			}
			// Int32.Parse throws on a non-numeric instance name, and such services are skipped.
			int userID = User.InvalidUserID;
			try {
				userID = Int32.Parse(name);
			}
			catch {
				return;
			}
			if ((flags & DNSService.ServiceFlags.Add) != 0) {
				if (_resolveServiceRefs[userID] == null) {
					DNSService.ServiceRef resolveRef = DNSServiceResolve(0, 0, name, type, domain, new DNSService.ResolveReply(OnResolveServiceReply));
					if (resolveRef != null) {
						_resolveServiceRefs[userID] = resolveRef;
					}
				}
			} else {
				User user = GetUserByID(userID);
				if(user != null) {
					// For example, a user seen on interfaces 2 and 5 who disappears from 2 keeps
					// interface 5 and stays listed.
					user.InterfaceIndexes.Remove(interfaceIndex);
					if (user.InterfaceIndexes.Count == 0 && !user.HasJabberPresence) {
						RemoveUser(user);
					}
				}
			}
		}

		private void OnResolveServiceReply(object[] args) {
			OnResolveServiceReply((DNSService.ServiceRef)args[0], (DNSService.ServiceFlags)args[1], (int)args[2], (DNSService.ErrorCode)args[3], (string)args[4], (string)args[5], (ushort)args[6], (byte[])args[7]);
		}

		/// <summary>
		/// Decodes the TXT record and skips records with an invalid ID or this user's own ID. The
		/// resolve ref is not disposed here, so it keeps delivering updates for that service until
		/// RemoveUser or StopBrowsing disposes it.
		/// </summary>
		private void OnResolveServiceReply(DNSService.ServiceRef serviceRef, DNSService.ServiceFlags flags, int interfaceIndex, DNSService.ErrorCode errorCode, string fullServiceName, string hostName, ushort port, byte[] txtRecord) {
			if (!IsOpen) {
				return;
			}
			if (Thread.CurrentThread != _app.MainThread) {
				_app.MainForm.ControlInvoker.Invoke(new MethodCallInvoker(OnResolveServiceReply), new object[] { serviceRef, flags, interfaceIndex, errorCode, fullServiceName, hostName, port, txtRecord });
				return;
			}
			_logger.Debug("OnResolveServiceReply: flags=" + flags + " error=" + errorCode + " ii=" + interfaceIndex + " fsn=" + fullServiceName + " hostName=" + hostName + " port=" + port);
			if (errorCode != DNSService.ErrorCode.NoError) {
				return;
			}
			ValsazaTextRecord record = new ValsazaTextRecord(txtRecord);
			if (record.ValsazaID != User.InvalidUserID && record.ValsazaID != _app.DataMgr.ValsazaID) {
				// The port arrives in network byte order and is swapped back here, the reverse of
				// the swap done when publishing.
				OnFoundUser(record.ValsazaID, record.FullName, record.Availability, record.TagLine, record.MatchProfileID, record.TimeStamp, hostName, interfaceIndex, (ushort)IPAddress.NetworkToHostOrder((short)port));
			}
		}
		
		private void OnResolveAddressReply(object[] args) {
			OnResolveAddressReply((DNSService.ServiceRef)args[0], (DNSService.ServiceFlags)args[1], (int)args[2], (DNSService.ErrorCode)args[3], (string)args[4], (int)args[5], (int)args[6], (byte[])args[7], (int)args[8]);
		}

		/// <summary>
		/// The ref is disposed as soon as a reply arrives, so each query yields one answer. The
		/// user is found by scanning _users keys and comparing stored refs by reference, which is
		/// why ResolveIPAddressForUser replaces older refs.
		/// </summary>
		private void OnResolveAddressReply(DNSService.ServiceRef addressRef, DNSService.ServiceFlags flags, int interfaceIndex, DNSService.ErrorCode errorCode, string fullServiceName, int rrType, int rrClass, byte[] rdata, int ttl) {
			if (!IsOpen) {
				return;
			}
			if (Thread.CurrentThread != _app.MainThread) {
				_app.MainForm.ControlInvoker.Invoke(new MethodCallInvoker(OnResolveAddressReply), new object[] { addressRef, flags, interfaceIndex, errorCode, fullServiceName, rrType, rrClass, rdata, ttl });
				return;
			}
			_logger.Debug("OnResolveAddressReply: error="+errorCode+" ii="+interfaceIndex+" fsn="+fullServiceName+" rrType="+rrType+" rrClass="+rrClass);
			addressRef.Dispose();
			if (errorCode != DNSService.ErrorCode.NoError) {
				return;
			}
			int userID = User.InvalidUserID;
			foreach (int id in _users.Keys) {
				if (_resolveAddressRefs[id] == addressRef) {
					userID = id;
					break;
				}
			}
			if(userID != User.InvalidUserID)
			{
				_resolveAddressRefs.Remove(userID);
				User user = (User)_users[userID];
				if (user != null) {
					// On a little-endian host, rdata bytes 192,168,1,10 become a UInt32 whose low
					// byte is 192, and IPAddress reads the low byte as the first octet, giving
					// 192.168.1.10.
					user.IPAddress = new IPAddress(BitConverter.ToUInt32(rdata, 0));
					_logger.Debug("OnResolveAddressReply: address=" + user.IPAddress);
				}
			}
		}

		#endregion

		#region Handlers

		/// <summary>
		/// Single entry point for both sources. For a known user, older records are dropped; a
		/// timestamp of 0 is always accepted, so stored 500 with incoming 400 is ignored while
		/// incoming 0 is applied. For an unknown ID, a parked user is revived when possible;
		/// otherwise a new User is created, and AddUser runs in both cases.
		/// </summary>
		private void OnFoundUser(int valsazaID, string fullName, int availability, string tagLine, int matchProfileID, long timeStamp, string rendezvousHostName, int interfaceIndex, int port) {
			if (!IsOpen) {
				return;
			}
			_logger.Debug(
				"OnFoundUser: " +
				"id=" + valsazaID +
				" fn=" + fullName +
				" a=" + availability +
				" tl=" + tagLine +
				" mp=" + matchProfileID +
				" ts=" + timeStamp +
				" hn=" + rendezvousHostName +
				" ii=" + interfaceIndex + "p=" + port);
			// Own ID is filtered again here because the Jabber path reaches this method too.
			if (valsazaID == _app.DataMgr.ValsazaID) {
				return;
			}
			User user = (User)_users[valsazaID];
			if (user != null) {
				if (timeStamp != 0 && timeStamp < user.TimeStamp) {
					return;
				}
				// An empty name from a friend is replaced with the name stored for that friend.
				if (fullName.Length == 0 && user.IsFriend) {
					fullName = _app.DataMgr.GetFriendFromUser(user).Name;
				}
				bool addInterface = false;
				// Jabber presence carries no host or port, so the stored values are kept;
				// addInterface is true when this source is already recorded for the user.
				if (interfaceIndex == User.JabberInterfaceIndex) {
					addInterface = user.HasJabberPresence;
					port = user.Port;
					rendezvousHostName = user.RendezvousHostName;
				} else {
					addInterface = user.InterfaceIndexes.Contains(interfaceIndex);
				}
				// The timestamp is not part of the comparison, so a newer record with identical
				// fields raises no OnUserUpdated and leaves user.TimeStamp unchanged.
				if (!user.FullName.Equals(fullName) || user.Availability != availability || !user.TagLine.Equals(tagLine) || user.MatchProfileID != matchProfileID || !user.RendezvousHostName.Equals(rendezvousHostName) || user.Port != port || !addInterface) {
					user.FullName = fullName;
					user.Availability = availability;
					user.TagLine = tagLine;
					user.MatchProfileID = matchProfileID;
					user.TimeStamp = timeStamp;
					user.RendezvousHostName = rendezvousHostName;
					user.Port = port;
					if (interfaceIndex == User.JabberInterfaceIndex) {
						user.HasJabberPresence = true;
					} else if (!user.InterfaceIndexes.Contains(interfaceIndex)) {
						user.InterfaceIndexes.Add(interfaceIndex);
					}
					OnUserUpdated(user);
					return;
				}
			} else {
				// Purging first means a user parked for more than MaxRemovedUserMinutes is not
				// revived and gets a new object instead.
				if (_removedUsers[valsazaID] != null) {
					PurgeRemovedUsers();
					user = (User)_removedUsers[valsazaID];
				}
				if (user != null) {
					if (timeStamp != 0 && timeStamp < user.TimeStamp) {
						return;
					}
					user.FullName = fullName;
					user.Availability = availability;
					user.TagLine = tagLine;
					user.MatchProfileID = matchProfileID;
					user.TimeStamp = timeStamp;
					user.RendezvousHostName = rendezvousHostName;
					if (interfaceIndex == User.JabberInterfaceIndex) {
						user.HasJabberPresence = true;
					} else {
						if (!user.InterfaceIndexes.Contains(interfaceIndex)) {
							user.InterfaceIndexes.Add(interfaceIndex);
						}
						user.Port = port;
					}
					// The old address may be stale, so it is cleared and has to be resolved again
					// through ResolveIPAddressForUser.
					user.IPAddress = null;
				} else {
					user = new User(_app, valsazaID, fullName, availability, tagLine, matchProfileID, timeStamp, rendezvousHostName, interfaceIndex, port);
				}
				AddUser(user);
			}
		}

		#endregion

		#region User List Handling

		/// <summary>
		/// RemovedTime is reset to tick 0. Hashtable.Add throws if the ID is already present, and
		/// OnFoundUser calls this only for IDs missing from _users.
		/// </summary>
		private void AddUser(User user) {
			_logger.Debug("AddUser: id=" + user.ID);
			user.RemovedTime = new DateTime(0);
			_removedUsers.Remove(user.ID);
			_users.Add(user.ID, user);
			_app.TrackingMgr.TrackUserFoundEvent(user);
			if (OnUserAdded != null) {
				OnUserAdded(user);
			}
		}

		/// <summary>
		/// Disposing and dropping the pending resolve lets a later browse Add for the same ID start
		/// a fresh resolve. Expired entries are purged before this user is parked, so the removed
		/// table does not grow without bound.
		/// </summary>
		private void RemoveUser(User user) {
			_logger.Debug("RemoveUser: id=" + user.ID);
			if (_resolveServiceRefs[user.ID] != null) {
				((DNSService.ServiceRef)_resolveServiceRefs[user.ID]).Dispose();
				_resolveServiceRefs.Remove(user.ID);
			}
			if (_resolveAddressRefs[user.ID] != null) {
				((DNSService.ServiceRef)_resolveAddressRefs[user.ID]).Dispose();
				_resolveAddressRefs.Remove(user.ID);
			}
			PurgeRemovedUsers();
			user.RemovedTime = DateTime.Now;
			_users.Remove(user.ID);
			_removedUsers.Add(user.ID, user);
			if (OnUserRemoved != null) {
				OnUserRemoved(user);
			}
		}

		/// <summary>
		/// IDs are collected first because removing from a Hashtable while enumerating its Values
		/// would make the enumerator fail.
		/// </summary>
		private void PurgeRemovedUsers() {
			DateTime now = DateTime.Now;
			IList purgeIDs = new ArrayList();
			foreach (User user in _removedUsers.Values) {
				TimeSpan timeDiff = now.Subtract(user.RemovedTime);
				if (timeDiff.TotalMinutes > MaxRemovedUserMinutes) {
					purgeIDs.Add(user.ID);
				}
			}
			foreach (int id in purgeIDs) {
				_removedUsers.Remove(id);
			}
		}

		#endregion

		#region DNSService Utils

		/// <summary>
		/// Each wrapper retries up to MaxDNSServiceTries times on DNSServiceException, logging
		/// earlier failures at Debug and the last at Error; any other exception returns null at
		/// once. A null result means the operation did not start.
		/// </summary>
		private static DNSService.ServiceRef DNSServiceQueryRecord(DNSService.ServiceFlags flags, int interfaceIndex, string fullServiceName, int rrtype, int rrclass, DNSService.QueryRecordReply callback) {
			DNSService.ServiceRef serviceRef;
			for (int i = 0; i < MaxDNSServiceTries; i++) {
				try {
					serviceRef = DNSService.QueryRecord(flags, interfaceIndex, fullServiceName, rrtype, rrclass, callback);
				} catch (DNSService.DNSServiceException ex) {
					if (i == MaxDNSServiceTries - 1) {
						_logger.Error(new ExceptionInfo(ex));
					} else {
						_logger.Debug(new ExceptionInfo(ex));
					}
					continue;
				} catch (Exception ex) {
					_logger.Error(new ExceptionInfo(ex));
					return null;
				}
				return serviceRef;
			}
			return null;
		}

		/// <summary>
		/// Same retry rules as DNSServiceQueryRecord; a null domain is passed straight through to
		/// DNSService.Browse.
		/// </summary>
		private static DNSService.ServiceRef DNSServiceBrowse(int flags, int interfaceIndex, string regtype, string domain, DNSService.BrowseReply callback) {
			DNSService.ServiceRef serviceRef;
			for (int i = 0; i < MaxDNSServiceTries; i++) {
				try {
					serviceRef = DNSService.Browse(flags, interfaceIndex, regtype, domain, callback);
				} catch (DNSService.DNSServiceException ex) {
					if (i == MaxDNSServiceTries - 1) {
						_logger.Error(new ExceptionInfo(ex));
					} else {
						_logger.Debug(new ExceptionInfo(ex));
					}
					continue;
				} catch (Exception ex) {
					_logger.Error(new ExceptionInfo(ex));
					return null;
				}
				return serviceRef;
			}
			return null;
		}

		/// <summary>
		/// notAnIntPort must already be in network byte order when it reaches this method.
		/// </summary>
		private static DNSService.ServiceRef DNSServiceRegister(int flags, int interfaceIndex, string name, string regtype, string domain, string host, ushort notAnIntPort, byte[] txtRecord, DNSService.RegisterReply callback) {
			DNSService.ServiceRef serviceRef;
			for (int i = 0; i < MaxDNSServiceTries; i++) {
				try {
					serviceRef = DNSService.Register(flags, interfaceIndex, name, regtype, domain, host, notAnIntPort, txtRecord, callback);
				} catch (DNSService.DNSServiceException ex) {
					if (i == MaxDNSServiceTries - 1) {
						_logger.Error(new ExceptionInfo(ex));
					} else {
						_logger.Debug(new ExceptionInfo(ex));
					}
					continue;
				} catch (Exception ex) {
					_logger.Error(new ExceptionInfo(ex));
					return null;
				}
				return serviceRef;
			}
			return null;
		}

		/// <summary>
		/// Returns nothing, so a failed update is only logged and the old TXT record stays
		/// published.
		/// </summary>
		private static void DNSServiceUpdateRecord(DNSService.ServiceRef sref, DNSService.RecordRef record, int flags, byte[] rdata, int ttl) {
			for (int i = 0; i < MaxDNSServiceTries; i++) {
				try {
					DNSService.UpdateRecord(sref, record, flags, rdata, ttl);
				} catch (DNSService.DNSServiceException ex) {
					if (i == MaxDNSServiceTries - 1) {
						_logger.Error(new ExceptionInfo(ex));
					} else {
						_logger.Debug(new ExceptionInfo(ex));
					}
					continue;
				} catch (Exception ex) {
					_logger.Error(new ExceptionInfo(ex));
					break;
				}
				break;
			}
		}

		/// <summary>
		/// Same retry rules; StopBrowsing and RemoveUser own disposal of the returned ref.
		/// </summary>
		private static DNSService.ServiceRef DNSServiceResolve(int flags, int interfaceIndex, string name, string regtype, string domain, DNSService.ResolveReply callback) {
			DNSService.ServiceRef serviceRef;
			for (int i = 0; i < MaxDNSServiceTries; i++) {
				try {
					serviceRef = DNSService.Resolve(flags, interfaceIndex, name, regtype, domain, callback);
				} catch (DNSService.DNSServiceException ex) {
					if (i == MaxDNSServiceTries - 1) {
						_logger.Error(new ExceptionInfo(ex));
					} else {
						_logger.Debug(new ExceptionInfo(ex));
					}
					continue;
				} catch (Exception ex) {
					_logger.Error(new ExceptionInfo(ex));
					return null;
				}
				return serviceRef;
			}
			return null;
		}

		#endregion

		#region Jabber Callbacks

		/// <summary>
		/// Untyped overload that unpacks the marshaled state pair.
		/// </summary>
		private void OnJabberConnectionStateChanged(object[] args) {
			OnJabberConnectionStateChanged((JabberMgr.JabberState)args[0], (JabberMgr.JabberState)args[1]);
		}

		/// <summary>
		/// Relies on the enum ordering: any state below EnteredRoom counts as having left the room.
		/// Jabber presence is cleared for every user, and those with no mDNS interface are removed;
		/// they are collected first because RemoveUser changes _users while Users is being
		/// enumerated.
		/// </summary>
		private void OnJabberConnectionStateChanged(JabberMgr.JabberState oldState, JabberMgr.JabberState newState) {
			if (Thread.CurrentThread != _app.MainThread) {
				_app.MainForm.ControlInvoker.Invoke(new MethodCallInvoker(OnJabberConnectionStateChanged), new object[] { oldState, newState });
				return;
			}
			if (oldState == JabberMgr.JabberState.EnteredRoom &&  newState < JabberMgr.JabberState.EnteredRoom) {
				IList users = new ArrayList();
				foreach (User user in Users) {
					if (user.HasJabberPresence) {
						user.HasJabberPresence = false;
						if(user.InterfaceIndexes.Count == 0) {
							users.Add(user);
						}
					}
				}
				foreach (User user in users) {
					RemoveUser(user);
				}
			}
		}

		#region

		private void OnJabberConnectionPresence(object[] args) {
			OnJabberConnectionPresence((JabberMgr.Presence)args[0]);
		}

		/// <summary>
		/// Presence is processed only while in the room. An unavailable presence clears the Jabber
		/// flag and removes the user if no mDNS interface remains; otherwise missing fields get
		/// defaults, and an unparseable number drops the whole presence.
		/// </summary>
		private void OnJabberConnectionPresence(JabberMgr.Presence presence) {
			if (Thread.CurrentThread != _app.MainThread) {
				_app.MainForm.ControlInvoker.Invoke(new MethodCallInvoker(OnJabberConnectionPresence), new object[] { presence });
				return;
			}

			if (_app.JabberMgr.State != JabberMgr.JabberState.EnteredRoom) {
				return;
			}

			// First make sure the from is valid (should always be the case)
			if (StringUtils.IsNullOrEmpty(presence.From)) {
				return;
			}

			// Calculate the userID, which will be the resource portion of the
			// from string.  The from string will be in the format
			// "chat_id@server/resource"
			string[] fromElements = presence.From.Split(new char[] { '@', '/' });
			// For example, "room@server/1234" splits into room, server and 1234, giving ID 1234; a
			// resource that itself contains '@' or '/' yields more parts and is rejected.
			if (fromElements.Length != 3) {
				return;
			}
			int userID;
			try {
				userID = Int32.Parse(fromElements[2]);
			}
			catch {
				return;
			}
			if (userID == _app.DataMgr.ValsazaID) {
				return;
			}

			if ("unavailable".Equals(presence.Type)) {
				User user = _app.PresenceMgr.GetUserByID(userID);
				if (user != null && user.HasJabberPresence) {
					user.HasJabberPresence = false;
					if (user.InterfaceIndexes.Count == 0) {
						_app.PresenceMgr.RemoveUser(user);
						return;
					}
				}
				return;
			}

			string tagLine = presence.Status;
			if (tagLine == null) {
				tagLine = "";
			}

			int availability = SettingsMgr.AcceptAllAvailability;
			if(presence.Availability != null) {
				try {
					availability = Int32.Parse(presence.Availability);
				}
				catch {
					return;
				}
			}

			string fullName = presence.FullName;
			if (fullName == null) {
				fullName = "";
			}

			int matchProfileID = Profile.InvalidProfileID;
			if (presence.MatchProfileID != null) {
				try {
					matchProfileID = Int32.Parse(presence.MatchProfileID);
				}
				catch {
					return;
				}
			}

			// A missing timestamp stays 0, which OnFoundUser always accepts as current.
			long timeStamp = 0;
			if(presence.TimeStamp != null) {
				try {
					timeStamp = Int64.Parse(presence.TimeStamp);
				}
				catch {
					return;
				}
			}

			// The empty host name and server port are placeholders that OnFoundUser replaces with
			// stored values for known users.
			OnFoundUser(userID, fullName, availability, tagLine, matchProfileID, timeStamp, "", User.JabberInterfaceIndex, JabberMgr.ServerPort);
		}

		#endregion

		#endregion

		#region Debugging

		// Doesn't take into account removed users
		public string ToDebugString() {
			// Lists the user IDs that have pending resolve and address queries, one per line.
			StringBuilder debug = new StringBuilder();
			debug.Append("RESOLVE SERVICE REFS"+StringUtils.NewLine);
			foreach (int id in _resolveServiceRefs.Keys) {
				debug.Append(id + StringUtils.NewLine);
			}
			debug.Append("ADDRESS SERVICE REFS"+StringUtils.NewLine);
			foreach (int id in _resolveAddressRefs.Keys) {
				debug.Append(id + StringUtils.NewLine);
			}
			return debug.ToString();
		}

		#endregion

		#region Events/Delegates

		/// <summary>
		/// Public delegate fields rather than events, invoked directly after a null check;
		/// assigning with = replaces any existing subscribers. AddUser raises this one after
		/// tracking the user.
		/// </summary>
		public UserAddedHandler OnUserAdded;
		/// <summary>
		/// Raised by RemoveUser, and by Close for each current user when not exiting.
		/// </summary>
		public UserRemovedHandler OnUserRemoved;
		/// <summary>
		/// Raised by OnFoundUser when a known user's data or sources change.
		/// </summary>
		public UserUpdatedHandler OnUserUpdated;
		/// <summary>
		/// These four are raised by the matching setters after the new value is stored and before
		/// republishing.
		/// </summary>
		public AvailabilityChangedHandler OnAvailabilityChanged;
		public TagLineChangedHandler OnTagLineChanged;
		public DisplayNameTypeChangedHandler OnDisplayNameTypeChanged;
		public MatchProfileChangedHandler OnMatchProfileChanged;

		public delegate void UserAddedHandler(User u);
		public delegate void UserRemovedHandler(User u);
		public delegate void UserUpdatedHandler(User u);
		public delegate void AvailabilityChangedHandler();
		public delegate void TagLineChangedHandler();
		public delegate void DisplayNameTypeChangedHandler();
		public delegate void MatchProfileChangedHandler();

		#endregion
	}
}
