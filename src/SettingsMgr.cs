/*
 * Exposes the application's typed settings as properties backed by a Properties store kept in
 * properties.xml inside the App's user folder. Open creates and opens that store, and each stored
 * setting reads or writes its own settings.* entry through it; changes stay in memory until Save
 * is called. Getters supply per-setting defaults when an entry is missing or unreadable,
 * credentials go through the encrypted get and put calls, and the web and presence hosts are
 * derived from the sync server setting.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Valsaza
{
	public class SettingsMgr
	{
		// ===========================================================
		// Constructors
		// ===========================================================	
		
		public SettingsMgr (App app)
		{
			_app = app;
		}
		
		// ===========================================================
		// Public Methods
		// ===========================================================
		
		public void Open()
		{
			if(IsOpen)
			{
				return;
			}
			
			// Until Open runs, _properties is null, so Save and every setting accessor depend on
			// Open having been called first.
			_properties = new Properties(PropertiesPath);
			_properties.Open();
			
			_isOpen = true;
		}
		
		public void Close()
		{
			if(!IsOpen)
			{
				return;
			}
			
			// Close drops the store without saving, so unsaved changes are lost unless Save is
			// called before it.
			_properties = null;
			_isOpen = false;
		}
		
		public bool IsOpen
		{
			get
			{
				return _isOpen;
			}	
		}
		
		public void Save()
		{
			_properties.Save();
		}

		public string PropertiesPath
		{
			get
			{
				// The file name is appended to the user folder with a backslash separator.
				return _app.UserFolder + @"\properties.xml";
			}
		}
				
		public string Username
		{
			get
			{
				// Null when the entry is missing or cannot be decrypted.
				return _properties.GetEncryptedProp(UsernameProp);
			}
			
			set
			{
				_properties.PutEncryptedProp(UsernameProp, value);
			}
		}

		public string Password
		{
			get
			{
				return _properties.GetEncryptedProp(PasswordProp);
			}
			
			set
			{
				_properties.PutEncryptedProp(PasswordProp, value);
			}
		}
				
		public string SyncServer
		{
			get
			{
				// Falls back to DefaultSyncServer when the entry is missing.
				return _properties.GetStringProp(ServerProp, DefaultSyncServer);
			}
			
			set
			{
				_properties.PutProp(ServerProp, value);
			}
		}

		public string WebServer
		{
			get
			{
				// While the sync server is the default, the separate default web host is used; a
				// custom sync server is used for web access too, so setting SyncServer to another
				// host makes WebServer return that same host.
				return SyncServer.Equals(DefaultSyncServer) ? DefaultWebServer : SyncServer;
			}
		}
		
		public string PresenceServer
		{
			get
			{
				// Follows the same rule as WebServer, with the default presence host in place of
				// the web host.
				return SyncServer.Equals(DefaultSyncServer) ? DefaultPresenceServer : SyncServer;
			}
		}

		public bool RunAtStartup
		{
			get
			{
				// Defaults when unset or not exactly "true"/"false": RunAtStartup true,
				// StartMinimized false, friends and with-matches notifications true,
				// without-matches notifications false.
				return _properties.GetBoolProp(RunAtStartupProp, true);
			}
			
			set
			{
				_properties.PutProp(RunAtStartupProp, value);
			}
		}

		public bool StartMinimized
		{
			get
			{
				return _properties.GetBoolProp(StartMinimizedProp, false);
			}
			
			set
			{
				_properties.PutProp(StartMinimizedProp, value);
			}
		}

		public bool ShowFriendsNotifications
		{
			get
			{
				return _properties.GetBoolProp(ShowFriendsNotificationsProp, true);
			}
			
			set
			{
				_properties.PutProp(ShowFriendsNotificationsProp, value);
			}
		}

		public bool ShowUsersWithMatchesNotifications
		{
			get
			{
				return _properties.GetBoolProp(ShowUsersWithMatchesNotificationsProp, true);
			}
			
			set
			{
				_properties.PutProp(ShowUsersWithMatchesNotificationsProp, value);
			}
		}

		public bool ShowUsersWithoutMatchesNotifications
		{
			get
			{
				return _properties.GetBoolProp(ShowUsersWithoutMatchesNotificationsProp, false);
			}
			
			set
			{
				_properties.PutProp(ShowUsersWithoutMatchesNotificationsProp, value);
			}
		}
		
		public Rectangle MainFormPos
		{
			get
			{
				// Rectangle.Empty, with zero size, is the result when nothing usable or on-screen
				// is stored.
				return _properties.GetFormRectProp(MainFormPosProp, Rectangle.Empty);
			}
			
			set
			{
				_properties.PutProp(MainFormPosProp, value);
			}
		}
		
		public Rectangle InfoFormPos
		{
			get
			{
				return _properties.GetFormRectProp(InfoFormPosProp, Rectangle.Empty);
			}
			
			set
			{
				_properties.PutProp(InfoFormPosProp, value);
			}
		}

		public bool InfoFormVisible
		{
			get
			{
				return _properties.GetBoolProp(InfoFormVisibleProp, false);
			}
			
			set
			{
				_properties.PutProp(InfoFormVisibleProp, value);
			}
		}
		
		public int Availability
		{
			get
			{
				// Unset or non-numeric values give AcceptAllAvailability, which is 0.
				return _properties.GetIntProp(AvailabilityProp, AcceptAllAvailability);
			}
			
			set
			{
				_properties.PutProp(AvailabilityProp, value);
			}
		}
		
		public string TagLine
		{
			get
			{
				return _properties.GetStringProp(TagLineProp, "");
			}
			
			set
			{
				_properties.PutProp(TagLineProp, value);
			}
		}
		
		public int MatchProfileID
		{
			get
			{
				// Unset or non-numeric values give Profile.InvalidProfileID.
				return _properties.GetIntProp(MatchProfileIDProp, Profile.InvalidProfileID);
			}
			
			set
			{
				_properties.PutProp(MatchProfileIDProp, value);
			}
		}
		
		public PresenceMgr.NameType DisplayNameType
		{
			get
			{
				// An older settings.showName entry takes precedence: it is deleted from the store
				// and mapped, "true" to FullName and any other non-empty text to None; the mapped
				// value is not written back, and the deletion reaches the file only on a later
				// Save.
				string oldSetting = _properties.GetStringProp(ShowNameProp, "");
				if(oldSetting.Length != 0)
				{
					_properties.DeleteProp(ShowNameProp);
					
					if(oldSetting.Equals("true"))
					{
						return PresenceMgr.NameType.FullName;
					}
					
					return PresenceMgr.NameType.None;
				}
				
				string settingString = _properties.GetStringProp(DisplayNameTypeProp, "");
										
				PresenceMgr.NameType type = PresenceMgr.NameType.Username;
				// The stored text is compared with each name in NameTypeValues; empty or unmatched
				// text leaves the Username default.
				foreach(PresenceMgr.NameType t in PresenceMgr.NameTypeValues)
				{
					if(settingString.Equals(t.ToString()))
					{
						type = t;
					}
				}
				
				return type;
			}
			
			set
			{
				// Stored as the enum's name so the getter's ToString comparison finds it.
				_properties.PutProp(DisplayNameTypeProp, value.ToString());
			}
		}
		
		public bool ShowEnterProximityModeWarning
		{
			get
			{
				return _properties.GetBoolProp(ShowEnterProximityModeWarningProp, true);
			}
			
			set
			{
				_properties.PutProp(ShowEnterProximityModeWarningProp, value);
			}
		}
						
		// ===========================================================
		// Public Constants
		// ===========================================================
		
		public static readonly int AcceptAllAvailability = 0;
		public static readonly int BlockAllAvailability = 11;
		/// <summary>
		/// WebServer and PresenceServer compare SyncServer with this value to choose their own
		/// defaults.
		/// </summary>
		public static readonly string DefaultSyncServer = "sync.presence-app.example";
		public static readonly string DefaultWebServer = "www.presence-app.example";
		public static readonly string DefaultPresenceServer = "presence.presence-app.example";

		// ===========================================================
		// Private Constants
		// ===========================================================
		
		private static readonly string UsernameProp = "settings.username";
		/// <summary>
		/// Each key becomes a p element's name attribute in properties.xml, all sharing the
		/// settings. prefix.
		/// </summary>
		private static readonly string PasswordProp = "settings.password";
		private static readonly string ServerProp = "settings.server";
		private static readonly string RunAtStartupProp = "settings.runAtStartup";
		private static readonly string StartMinimizedProp = "settings.startMinimized";
		private static readonly string ShowFriendsNotificationsProp = "settings.showFriendsNotifications";
		private static readonly string ShowUsersWithMatchesNotificationsProp = "settings.showUsersWithMatchesNotifications";
		private static readonly string ShowUsersWithoutMatchesNotificationsProp = "settings.showUsersWithoutMatchesNotifications";
		private static readonly string MainFormPosProp = "settings.mainFormPos";		
		private static readonly string InfoFormPosProp = "settings.infoFormPos";		
		private static readonly string InfoFormVisibleProp = "settings.infoFormVisible";		
		private static readonly string AvailabilityProp = "settings.availability";
		private static readonly string TagLineProp = "settings.tagLine";
		private static readonly string ShowNameProp = "settings.showName";
		private static readonly string DisplayNameTypeProp = "settings.displayNameType";
		private static readonly string MatchProfileIDProp = "settings.matchProfileID";
		private static readonly string ShowEnterProximityModeWarningProp = "settings.showEnterProximityModeWarning";

		// ===========================================================
		// Private Fields
		// ===========================================================
		
		private App _app = null;
		private Properties _properties = null;
		/// <summary>
		/// Set only by Open and cleared only by Close.
		/// </summary>
		private bool _isOpen = false;
			
	}
}
