/*
 * Loads and caches one user's data from the data folder that a sync writes: properties.xml, the
 * encrypted profile, match and friends files, and the user's picture. Open reads the properties
 * and, when data is encrypted, checks the stored master hash before filling the profile and friend
 * tables. Close saves the properties and drops every table. Setters write into the properties at
 * once, but those reach disk only on Save or Close. Block changes are kept as pending block and
 * unblock ID lists in the properties, next to the block list read from friends.xml.
 */
using System;
using System.IO;
using System.Xml;
using System.Drawing;
using System.Collections;
using System.Text;

using log4net;

namespace Valsaza
{
	/// <summary>Caches data about user's friends, profiles, user id, user full name.</summary>
	public class DataMgr
	{
		/// <summary>
		/// Keys in properties.xml; the friend and block keys hold user IDs separated by spaces.
		/// </summary>
		public static readonly string ClientIDProp = "sync.clientID";
		public static readonly string FullNameProp = "sync.fullName";
		public static readonly string AppUpdateVersionProp = "sync.appUpdateVersion";
		public static readonly string AppUpdateInstallerFileNameProp = "sync.appUpdateInstallerFileName";
		public static readonly string ConfirmedFriendsProp = "sync.confirmedFriends";
		public static readonly string NotConfirmedFriendsProp = "sync.notConfirmedFriends";
		public static readonly string BlockedUsersProp = "sync.blockedUsers";
		public static readonly string UnblockedUsersProp = "sync.unblockedUsers";

		/// <summary>
		/// Used by Open when properties.xml lacks the matching SyncMgr interval key; values are
		/// minutes, so 120 is two hours.
		/// </summary>
		public static readonly int DefaultSyncStatusIntervalMins = 120;
		public static readonly int DefaultSuccessfulSyncIntervalMins = 1440; // once a day
		public static readonly int DefaultUnsuccessfulSyncIntervalMins = 240; // four hours

		private static readonly ILog _logger = LogManager.GetLogger(typeof(DataMgr));

		/// <summary>
		/// Only holds the App; nothing is read until Open.
		/// </summary>
		public DataMgr(App app)
		{
			_app = app;
		}

		/// <summary>
		/// Loads the data folder installed by the last data sync. Any failure, including a master
		/// hash that no longer matches the folder's encrypted files, is logged and leaves the store
		/// closed, so App shows OpenDataFailedError and asks again.
		/// </summary>
		public void Open()
		{
			// An open store is not reread, so call Close first to pick up a folder from a newer
			// sync.
			if (IsOpen)
			{
				return;
			}

			try
			{
				_properties = new Properties(DataFolder + "\\properties.xml");
				_properties.Open();

				// The ID is kept in a local so it is stored in the field only after the hash check
				// passes.
				int valsazaID = _properties.GetIntProp(DataMgr.ClientIDProp, User.InvalidUserID);
				if (_app.SyncMgr.IsDataEncrypted)
				{
					// The hash was stored by the last data sync; a changed, added or missing
					// encrypted file gives a different hash.
					byte[] hash = _app.SyncMgr.CalcMasterHash(DataFolder, valsazaID);
					// A missing MasterHashProp reads as null, which never equals the base64 text,
					// so the open fails.
					if (!Convert.ToBase64String(hash, 0, hash.Length).Equals(_properties.GetProp(SyncMgr.MasterHashProp)))
					{
						// Thrown only to reach the catch below.
						throw new InvalidDataException();
					}
				}

				_valsazaID = valsazaID;
				_fullName = _properties.GetProp(DataMgr.FullNameProp);
				// BitmapFromFile returns null for a missing or unreadable picture, so Picture can
				// be null while the store is open.
				_picture = ImageUtils.BitmapFromFile(PicturePath);

				_lastSyncStatusTime = GetDateTimeProp(SyncMgr.LastSyncStatusTimeProp);
				_lastSyncTime = GetDateTimeProp(SyncMgr.LastSyncTimeProp);
				_lastSuccessfulSyncTime = GetDateTimeProp(SyncMgr.LastSuccessfulSyncTimeProp);

				_syncStatusIntervalMins = _properties.GetIntProp(SyncMgr.SyncStatusIntervalMinsProp, DefaultSyncStatusIntervalMins);
				_successfulSyncIntervalMins = _properties.GetIntProp(SyncMgr.SuccessfulSyncIntervalMinsProp, DefaultSuccessfulSyncIntervalMins);
				_unsuccessfulSyncIntervalMins = _properties.GetIntProp(SyncMgr.UnsuccessfulSyncIntervalMinsProp, DefaultUnsuccessfulSyncIntervalMins);

				// The installer is offered only for a newer version whose file the sync delivered.
				_appUpdateInstallerPath = null;
				string appUpdateVersion = _properties.GetProp(DataMgr.AppUpdateVersionProp);
				string appUpdateInstallerFileName = _properties.GetProp(DataMgr.AppUpdateInstallerFileNameProp);
				// Both keys must be present. For example, "2.1" against an App.Version of 2.0 is
				// offered, but an equal version is not. Malformed version text makes new Version
				// throw, which fails the whole open.
				if (appUpdateVersion != null && appUpdateInstallerFileName != null
					&& new Version(appUpdateVersion) > App.Version
					&& File.Exists(DataFolder + "\\" + appUpdateInstallerFileName))
				{
					_appUpdateInstallerPath = DataFolder + "\\" + appUpdateInstallerFileName;
				}

				// Null while the friends awaiting confirmation have not been answered since the
				// last sync.
				_confirmedFriendsStr = _properties.GetProp(DataMgr.ConfirmedFriendsProp);
				_notConfirmedFriendsStr = _properties.GetProp(DataMgr.NotConfirmedFriendsProp);

				_newBlockedUserIDs = GetUserBlockProp(DataMgr.BlockedUsersProp);
				_newUnblockedUserIDs = GetUserBlockProp(DataMgr.UnblockedUsersProp);

				// Fresh tables on every open, because Close sets them to null.
				_profiles = new Hashtable();
				_friends = new Hashtable();
				_unconfirmedFriends = new Hashtable();
				_nonUserFriends = new ArrayList();
				_blockedUserIDs = new ArrayList();
				// A file that cannot be read or parsed throws here and fails the open.
				LoadProfiles();
				LoadFriends();

				// Set last, so a failure part-way through leaves IsOpen false.
				_isOpen = true;

				if (_logger.IsDebugEnabled)
				{
					_logger.Debug(ToDebugString());
				}
			}
			catch (Exception exc)
			{
				// Fields set before the failure, such as the name and sync times, keep their
				// values; only the properties, picture and ID are reset.
				_logger.Error(new ExceptionInfo(exc));

				// Nothing is saved: the store is dropped as it was read.
				_properties = null;
				if (_picture != null)
				{
					_picture.Dispose();
					_picture = null;
				}

				_valsazaID = User.InvalidUserID;
			}
		}

		public void Close()
		{
			if (!IsOpen)
			{
				return;
			}

			// Pending changes from the setters and block methods are written here.
			_properties.Save();
			_properties.Close();
			_properties = null;

			_valsazaID = User.InvalidUserID;
			if (_picture != null)
			{
				_picture.Dispose();
				_picture = null;
			}

			_profiles = null;
			_friends = null;
			_unconfirmedFriends = null;
			_nonUserFriends = null;
			_blockedUserIDs = null;
			_newBlockedUserIDs = null;
			_newUnblockedUserIDs = null;

			_isOpen = false;
		}

		public bool IsOpen
		{
			get { return _isOpen; }
		}

		/// <summary>
		/// Needs an open store, because _properties is null otherwise.
		/// </summary>
		public void Save()
		{
			_properties.Save();
		}

		public int ValsazaID
		{
			get { return _valsazaID; }
		}

		public string FullName
		{
			get { return _fullName; }
		}

		/// <summary>
		/// Named by user ID, for example ID 42 gives "&lt;DataFolder&gt;\42.jpg".
		/// </summary>
		public string PicturePath
		{
			get { return DataFolder + '\\' + ValsazaID + ".jpg"; }
		}

		public Bitmap Picture
		{
			get { return _picture; }
		}

		public DateTime LastSyncStatusTime
		{
			get { return _lastSyncStatusTime; }
			// GetDateTimeProp parses this text back, so both must run under the same culture for
			// the time to round-trip.
			set
			{
				_lastSyncStatusTime = value;
				_properties.PutProp(SyncMgr.LastSyncStatusTimeProp, _lastSyncStatusTime.ToShortDateString() + " "
					+ _lastSyncStatusTime.ToLongTimeString());
			}
		}

		public DateTime LastSyncTime
		{
			get { return _lastSyncTime; }
			set
			{
				_lastSyncTime = value;
				_properties.PutProp(SyncMgr.LastSyncTimeProp, _lastSyncTime.ToShortDateString() + " "
					+ _lastSyncTime.ToLongTimeString());
			}
		}

		/// <summary>
		/// Read only from properties.xml in Open and never written here.
		/// </summary>
		public DateTime LastSuccessfulSyncTime
		{
			get { return _lastSuccessfulSyncTime; }
		}

		public int SyncStatusIntervalMins
		{
			get { return _syncStatusIntervalMins; }
		}

		public int SuccessfulSyncIntervalMins
		{
			get { return _successfulSyncIntervalMins; }
		}

		public int UnsuccessfulSyncIntervalMins
		{
			get { return _unsuccessfulSyncIntervalMins; }
		}

		public string AppUpdateInstallerPath
		{
			get { return _appUpdateInstallerPath; }
		}

		public String DataFolder
		{
			get { return _app.UserFolder + "\\data"; }
		}

		public ICollection Profiles
		{
			// Needs an open store, because the table is null after Close.
			get { return _profiles.Values; }
		}

		public int TotalMatches
		{
			get
			{
				int total = 0;
				foreach (Profile profile in Profiles)
				{
					// Counts the match records (users matching a profile) across every profile.
					// With no profiles loaded the total is 0.
					total += profile.MatchCount;
				}

				return total;
			}
		}

		/// <summary>
		/// Returns null for an unknown ID, since Hashtable gives null for a missing key.
		/// </summary>
		public Profile GetProfileByID(int id)
		{
			return (Profile)_profiles[id];
		}

		public ICollection Friends
		{
			get { return _friends.Values; }
		}

		/// <summary>
		/// Returns null unless the user is a confirmed friend; unconfirmed and non-user friends are
		/// kept in other collections.
		/// </summary>
		public Friend GetFriendFromUser(User user)
		{
			return (Friend)_friends[user.ID];
		}

		public ICollection UnconfirmedFriends
		{
			get { return _unconfirmedFriends.Values; }
		}

		public IList NonUserFriends
		{
			get { return _nonUserFriends; }
		}

		public string ConfirmedFriendsStr
		{
			get { return _confirmedFriendsStr; }
		}

		public string NotConfirmedFriendsStr
		{
			get { return _notConfirmedFriendsStr; }
		}

		/// <summary>
		/// Each ID is prefixed with a space, so IDs 3 and 7 give " 3 7"; an empty list stores ""
		/// rather than null.
		/// </summary>
		public void SetConfirmedFriends(IList confirmedFriends)
		{
			string confirmedFriendsStr = "";
			foreach (Friend confirmedFriend in confirmedFriends)
			{
				confirmedFriendsStr += " " + confirmedFriend.ID;
			}

			_confirmedFriendsStr = confirmedFriendsStr;
			_properties.PutProp(DataMgr.ConfirmedFriendsProp, _confirmedFriendsStr);
		}

		public void SetNotConfirmedFriends(IList notConfirmedFriends)
		{
			string notConfirmedFriendsStr = "";
			foreach (Friend notConfirmedFriend in notConfirmedFriends)
			{
				notConfirmedFriendsStr += " " + notConfirmedFriend.ID;
			}

			_notConfirmedFriendsStr = notConfirmedFriendsStr;
			_properties.PutProp(DataMgr.NotConfirmedFriendsProp, _notConfirmedFriendsStr);
		}

		/// <summary>
		/// Returns early if the ID is already pending block, or was blocked at the last sync with
		/// no pending unblock. Otherwise any pending unblock is cancelled and the ID is added to
		/// the pending blocks. Both lists are rewritten on every change.
		/// </summary>
		public void BlockUser(User user)
		{
			if (_newBlockedUserIDs.Contains(user.ID))
			{
				return;
			}

			// Example: ID 5 is in the synced list and pending unblock, so the checks pass, 5
			// leaves the unblock list and joins the pending block list.
			if (_blockedUserIDs.Contains(user.ID) && !_newUnblockedUserIDs.Contains(user.ID))
			{
				return;
			}

			// ArrayList.Remove compares boxed ints by value and does nothing if the ID is absent.
			_newUnblockedUserIDs.Remove(user.ID);
			_newBlockedUserIDs.Add(user.ID);

			PutUserBlockProp(DataMgr.BlockedUsersProp, _newBlockedUserIDs);
			PutUserBlockProp(DataMgr.UnblockedUsersProp, _newUnblockedUserIDs);
		}

		/// <summary>
		/// Afterwards every synced and pending block is a pending unblock, so IsBlockedUserID is
		/// false for every ID.
		/// </summary>
		public void UnblockAllUsers()
		{
			// For users that were blocked the last time we synced, add the user
			// to the list to unblock when we sync.
			foreach (int blockedUserID in _blockedUserIDs)
			{
				if (!_newUnblockedUserIDs.Contains(blockedUserID))
				{
					_newUnblockedUserIDs.Add(blockedUserID);
				}
			}

			foreach (int blockedUserID in _newBlockedUserIDs)
			{
				if (!_newUnblockedUserIDs.Contains(blockedUserID))
				{
					_newUnblockedUserIDs.Add(blockedUserID);
				}
			}

			// Cleared only after its IDs were copied into the unblock list above.
			_newBlockedUserIDs.Clear();

			PutUserBlockProp(DataMgr.BlockedUsersProp, _newBlockedUserIDs);
			PutUserBlockProp(DataMgr.UnblockedUsersProp, _newUnblockedUserIDs);
		}

		/// <summary>
		/// A pending block always counts; a synced block counts unless a pending unblock cancels
		/// it.
		/// </summary>
		public bool IsBlockedUserID(int id)
		{
			return ((_blockedUserIDs.Contains(id) && !_newUnblockedUserIDs.Contains(id))
				|| _newBlockedUserIDs.Contains(id));
		}

		public int NumBlockedUsers
		{
			get
			{
				// This gives the same result as IsBlockedUserID summed over all IDs; an ID in both
				// the pending and the synced block list counts once.
				int count = _newBlockedUserIDs.Count;
				foreach (int userID in _blockedUserIDs)
				{
					if (!_newUnblockedUserIDs.Contains(userID) && !_newBlockedUserIDs.Contains(userID))
					{
						count++;
					}
				}

				return count;
			}
		}

		/// <summary>
		/// Reads the profile and friend tables, so it needs an open store; Open calls it only when
		/// debug logging is on.
		/// </summary>
		public string ToDebugString()
		{
			StringBuilder buf = new StringBuilder();
			buf.Append("CLIENT ID: " + this.ValsazaID + StringUtils.NewLine);
			buf.Append("PROFILES" + StringUtils.NewLine);
			foreach (Profile profile in Profiles)
			{
				buf.Append(profile.ToDebugString());
			}

			buf.Append("FRIENDS" + StringUtils.NewLine);
			foreach (Friend friend in Friends)
			{
				buf.Append(friend.ToDebugString());
			}

			buf.Append("NON USER FRIENDS" + StringUtils.NewLine);
			foreach (Friend friend in NonUserFriends)
			{
				buf.Append(friend.ToDebugString());
			}

			return buf.ToString();
		}

		/// <summary>
		/// Any file ending in ".profile.xml" is loaded; the order Directory.GetFiles returns is not
		/// fixed.
		/// </summary>
		private void LoadProfiles()
		{
			string[] profilePaths = Directory.GetFiles(this.DataFolder, "*.profile.xml");
			foreach (string profilePath in profilePaths)
			{
				LoadProfile(profilePath);
			}
		}

		private void LoadFriends()
		{
			// With no friends.xml, the friend tables and the synced block list stay empty.
			string friendsPath = this.DataFolder + "\\" + "friends.xml";
			if (!File.Exists(friendsPath))
			{
				return;
			}

			XmlDocument xmlDoc = new XmlDocument();
			// With no resolver, external DTDs and entities named in the file are not fetched.
			xmlDoc.XmlResolver = null;
			xmlDoc.Load(new MemoryStream(CryptoUtils.ReadFile(friendsPath)));
			foreach (XmlNode node in xmlDoc.DocumentElement.ChildNodes)
			{
				if (node.NodeType == XmlNodeType.Element)
				{
					XmlElement element = (XmlElement)node;
					if (node.Name.Equals("friend"))
					{
						Friend friend = new Friend(element);
						// Needing confirmation is checked before the ID. A valid ID goes to the
						// friends table, where a later duplicate replaces an earlier one; an
						// invalid ID goes to the non-user list.
						if (friend.NeedsConfirmation)
						{
							_unconfirmedFriends[friend.ID] = friend;
						}
						else if (friend.ID != User.InvalidUserID)
						{
							_friends[friend.ID] = friend;
						}
						else
						{
							this.NonUserFriends.Add(friend);
						}
					}
					else if (node.Name.Equals("block"))
					{
						// A missing or non-numeric id attribute makes Int32.Parse throw, which
						// fails Open.
						_blockedUserIDs.Add(Int32.Parse(element.GetAttribute("id")));
					}
				}
			}
		}

		private void LoadProfile(string profilePath)
		{
			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.XmlResolver = null;
			xmlDoc.Load(new MemoryStream(CryptoUtils.ReadFile(profilePath)));
			Profile profile = new Profile(xmlDoc.DocumentElement);

			// Unlike the nomatches and banner files, this file's existence is not checked before
			// reading.
			string matchesPath = this.DataFolder + "\\" + profile.ID + ".matches.dat";

			byte[] bytes = CryptoUtils.ReadFile(matchesPath);
			// The last Sha1HashLength bytes are excluded from the match data. If that length is
			// 20, a 120-byte read passes 100.
			profile.SetMatches(bytes, bytes.Length - CryptoUtils.Sha1HashLength);

			string nonMatchesPath = this.DataFolder + "\\" + profile.ID + ".nomatches.dat";
			if (File.Exists(nonMatchesPath))
			{
				byte[] nonMatchBytes = CryptoUtils.ReadFile(nonMatchesPath);
				profile.SetNonMatches(nonMatchBytes);
			}

			string bannerPath = this.DataFolder + "\\" + profile.ID + ".banner.jpg";
			if (File.Exists(bannerPath))
			{
				profile.BannerPath = bannerPath;
			}

			// A second profile file with the same ID replaces the first.
			_profiles[profile.ID] = profile;
		}
		
		/// <summary>
		/// Joins IDs with single spaces and no leading space, so [3, 7] gives "3 7" and an empty
		/// list gives "".
		/// </summary>
		private void PutUserBlockProp(string prop, IList ids)
		{
			StringBuilder userIDStr = new StringBuilder();
			foreach (int id in ids)
			{
				if (userIDStr.Length != 0)
				{
					userIDStr.Append(" ");
				}

				userIDStr.Append(id);
			}

			_properties.PutProp(prop, userIDStr.ToString());
		}

		private IList GetUserBlockProp(string prop)
		{
			// Reads the space-separated list that PutUserBlockProp writes, e.g. "3 7".
			IList ids = new ArrayList();
			// Empty pieces from leading or doubled spaces are skipped; a non-numeric piece makes
			// Int32.Parse throw.
			foreach (string id in _properties.GetStringProp(prop, "").Split(' '))
			{
				if (id.Length != 0)
				{
					ids.Add(Int32.Parse(id));
				}
			}

			return ids;
		}

		private DateTime GetDateTimeProp(string prop)
		{
			// Times are written as short date plus long time text in the current culture (see
			// LastSyncTime and SyncMgr.EndSync); a time never written reads as DateTime(0).
			string value = _properties.GetProp(prop);
			// DateTime(0) is midnight, 1 January 0001, which is earlier than any real sync.
			if (value == null)
			{
				return new DateTime(0);
			}

			return DateTime.Parse(value);
		}

		private App _app;

		private Hashtable _profiles;
		private Hashtable _friends;
		private Hashtable _unconfirmedFriends;
		private IList _nonUserFriends;
		private IList _blockedUserIDs;
		private IList _newBlockedUserIDs;
		private IList _newUnblockedUserIDs;

		private Properties _properties;

		private int _valsazaID;
		private string _fullName;
		private Bitmap _picture;
		private DateTime _lastSyncStatusTime;
		private DateTime _lastSyncTime;
		private DateTime _lastSuccessfulSyncTime;
		private int _syncStatusIntervalMins;
		private int _successfulSyncIntervalMins;
		private int _unsuccessfulSyncIntervalMins;
		private string _appUpdateInstallerPath;

		private string _confirmedFriendsStr;
		private string _notConfirmedFriendsStr;

		private bool _isOpen;
	}
}
