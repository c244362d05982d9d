/*
 * Models one remote user seen on the network: how they are reachable (rendezvous interface indexes
 * and port, or Jabber), their profile fields, and scores derived from the app's data. The
 * constructor stores identity and presence, looks for a picture file in the DataMgr data folder,
 * records the time it was added, and builds the shared-friend and shared-profile lists from
 * DataMgr. Those lists are built only in the constructor, so they reflect DataMgr as it stood
 * then. MatchScore is recomputed on every read from PresenceMgr and DataMgr, and the picture is
 * loaded from disk lazily on first access.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Net;

namespace Valsaza
{
	public class User
	{
        public static readonly int InvalidUserID     = -1;
        /// <summary>
        /// Passed as the constructor's interfaceIndex to mean the user was seen through Jabber
        /// rather than on a rendezvous interface.
        /// </summary>
        public static readonly int JabberInterfaceIndex = -1;

        private App            _app;
        
        private int            _id;
        private IPAddress      _ipAddress;
        private string         _rendezvousHostName;
        /// <summary>
        /// Holds int interface indexes; a non-empty list is what makes HasRendezvousPresence true.
        /// </summary>
        private IList          _interfaceIndexes;
        private int            _port;
        private bool           _hasJabberPresence;

        private int            _availability;
        private string         _tagLine;
        private int            _matchProfileID;
        private string         _fullName;
        private long           _timeStamp;

        private IList          _sharedFriends; // [Friend]
        private IList          _sharedProfiles; // [Profile]

        private DateTime       _addedTime;
        private DateTime       _removedTime;

        /// <summary>
        /// Set once a picture load has been tried, or when no picture file exists, so the disk is
        /// read at most once.
        /// </summary>
        private bool           _hasInitedPicture;
        private Bitmap         _picture;
        /// <summary>
        /// Stays null when neither picture file was found, which also makes PictureUrl null.
        /// </summary>
        private string         _picturePath;

        #region Constructors

        //========================================================
        // User                  (Public Instance Constructor)
		//========================================================
		public User(App app, int id,
                    string fullName, int availability,
            string tagLine, int matchProfileID, long timeStamp,
            string rendezvousHostName, int interfaceIndex, int port)
		{
            _app                  = app;
			_id                   = id;
            // Must be created before the presence branch below adds to it.
            _interfaceIndexes     = new ArrayList();
			// The FullName getter reads _fullName.Length, so fullName is expected to be non-null.
			FullName              = fullName;
			Availability          = availability;
            TagLine               = tagLine;
			MatchProfileID        = matchProfileID;
            TimeStamp             = timeStamp;

			RendezvousHostName    = rendezvousHostName;
            
            // A Jabber-only user gets no interface index and keeps Port at 0, so
            // HasRendezvousPresence is false for them.
            if (interfaceIndex == JabberInterfaceIndex)
            {
                HasJabberPresence = true;
            }
            else
            {
                InterfaceIndexes.Add(interfaceIndex);
                Port                  = port;
            }

            // look for local file for user's picture
            string fn = _app.DataMgr.DataFolder + @"\" + ID + ".user.jpg";
            if (File.Exists(fn))
            {
                _picturePath = fn;
            }
            else
            {
                fn = _app.DataMgr.DataFolder + @"\" + ID + ".jpg";
                if (File.Exists(fn))
                {
                    _picturePath = fn;
                }
                else
                {
                    // No file found, so the picture counts as already loaded and Picture returns
                    // null without touching the disk.
                    _hasInitedPicture = true;
                }
            }

            _addedTime = DateTime.Now;
            // Both calculations read ID and _app.DataMgr, so they must run after _id and _app are
            // assigned.
            CalcSharedFriends();
            CalcSharedProfiles();
        }

        #endregion

        #region Public Properties

        //========================================================
        // Property: ID
		//========================================================
		public int ID
		{
			get { return _id; }
		}

		//========================================================
        // Property: IPAddress
		//========================================================
		public IPAddress IPAddress
		{
            get { return _ipAddress; }
            set { _ipAddress = value; }
        }
        
        //========================================================
        // Property: InterfaceIndexes
		//========================================================
        public IList InterfaceIndexes
		{
            get { return _interfaceIndexes; }
        }

        //========================================================
        // Property: RendezvousHostName
		//========================================================
        public string RendezvousHostName
		{
            get { return _rendezvousHostName; }
            set { _rendezvousHostName = value; }
        }

        //========================================================
        // Property: HasRendezvousPresence
		//========================================================
        public bool HasRendezvousPresence
		{
            get { return InterfaceIndexes.Count != 0; }
        }

        //========================================================
        // Property: HasJabberPresence
		//========================================================
        public bool HasJabberPresence
		{
            get { return _hasJabberPresence; }
            set { _hasJabberPresence = value; }
        }

        //========================================================
        // Property: Port
        //========================================================
        public int Port
        {
            get { return _port; }
            set { _port = value; }
        }

		//========================================================
        // Property: FullName
		//========================================================
		public string FullName
		{
			get
			{
				// An empty name falls back to the matching Friend's Name; IsFriend already did the
				// same lookup once, so this queries DataMgr twice.
				if (_fullName.Length == 0 && IsFriend)
				{
					return _app.DataMgr.GetFriendFromUser(this).Name;
				}

                return _fullName;
			}
			set { _fullName = value; }
		}
        
        //========================================================
        // Property: Availability
		//========================================================
		public int Availability
		{
            get { return _availability; }
            set { _availability = value; }
        }

        //========================================================
        // Property: TimeStamp
		//========================================================
        public long TimeStamp
        {
            get { return _timeStamp; }
			set { _timeStamp = value; }
        }

		//========================================================
        // Property: TagLine
		//========================================================
        public string TagLine
		{
            get { return _tagLine; }
			// Null is stored as an empty string, so TagLine never returns null.
			set { _tagLine = (value == null) ? "" : value; }
		}

		//========================================================
        // Property: MatchProfileID
		//========================================================
        public int MatchProfileID
		{
            get { return _matchProfileID; }
			set { _matchProfileID = value; }
		}

        //========================================================
        // Property: AddedTime
		//========================================================
        public DateTime AddedTime
		{
            get { return _addedTime; }
        }

        //========================================================
        // Property: RemovedTime
		//========================================================
        public DateTime RemovedTime
		{
            get { return _removedTime; }
            set { _removedTime = value; }
        }

        //========================================================
        // Property: IsFriend
		//========================================================
        public bool IsFriend
		{
            // A user is a friend exactly when DataMgr can map them to a Friend.
            get { return _app.DataMgr.GetFriendFromUser(this) != null; }
        }

        //========================================================
        // Property: FriendScore
		//========================================================
        public int FriendScore
		{
            // Number of friends whose friend-of-friend IDs include this user, counted at
            // construction.
            get { return _sharedFriends.Count; }
        }

        //========================================================
        // Property: MatchScore
		//========================================================
        public int MatchScore
        {
            get 
            {
                int matchScore = 0;

                // When neither side has chosen a match profile, the score is the sum of this
                // user's scores over every known profile.
                if (_app.PresenceMgr.MatchProfileID == Profile.InvalidProfileID &&
                    MatchProfileID == Profile.InvalidProfileID)
                {
                    foreach (Profile profile in _app.DataMgr.Profiles)
                    {
                        matchScore += profile.GetMatchScoreForID(ID);
                    }
                }
                else
                {
                    // One side unset uses the other side's profile, and equal choices use that
                    // profile. Different choices leave profileID invalid, so the score is 0. For
                    // example, local 3 and user 5 give 0, while local unset and user 5 score
                    // against profile 5.
                    int        profileID  = Profile.InvalidProfileID;
                    if (_app.PresenceMgr.MatchProfileID == Profile.InvalidProfileID)
                    {
                        profileID = MatchProfileID;
                    }
                    else if (MatchProfileID    == Profile.InvalidProfileID)
                    {
                        profileID = _app.PresenceMgr.MatchProfileID;
                    }
                    else if (_app.PresenceMgr.MatchProfileID    == MatchProfileID)
                    {
                        profileID = MatchProfileID;
                    }
                    if (profileID != Profile.InvalidProfileID)
                    {
                        Profile profile = _app.DataMgr.GetProfileByID(profileID);
                        // An ID that DataMgr does not know also leaves the score at 0.
                        if (profile != null)
                        {
                            matchScore = profile.GetMatchScoreForID(ID);
                        }
                    }
                }

                return matchScore;
            }
        }

        //========================================================
        // Property: TotalScore
        //========================================================
        public int TotalScore
        {
            // Recomputed on each read, because MatchScore depends on the current match-profile
            // choices.
            get { return FriendScore + MatchScore; }
        }
        
        //========================================================
        // Property: SharedProfiles [Profile]
		//========================================================
        public IList SharedProfiles
		{
            get { return _sharedProfiles; }
        }

        //========================================================
        // Property: SharedFriends
		//========================================================
        public IList SharedFriends
		{
            get { return _sharedFriends; }
		}

        //========================================================
        // Property: Picture
		//========================================================
        public Bitmap Picture
		{
            get
            {
                // Any error while loading is swallowed and leaves _picture null. The flag is still
                // set, so a failed load is not retried.
                if (!_hasInitedPicture)
                {
                    try
                    {
                        _picture = ImageUtils.BitmapFromFile(_picturePath);
                    }
                    catch
                    {
                    }

                    _hasInitedPicture = true;
                }

                return _picture;
            }		
            set
            {
                _picture = value;
                // Marking the picture as loaded stops a later get from replacing the assigned
                // bitmap with the file on disk.
                _hasInitedPicture = true;
            }
		}

        //========================================================
        // Property: PictureUrl
		//========================================================
        public string PictureUrl
		{
            get
            {
                if (_picturePath == null)
                {
                    return null;
                }
                
                return "file://" + _picturePath.Replace('\\', '/');
            }		
		}

        #endregion

        #region Public Methods

        //========================================================
        // HasMatchingProfileItem
		//========================================================
        public bool HasMatchingProfileItem(Profile profile, ProfileItem profileItem)
        {
            // The match record stores one bit per profile item, most significant bit first.
            // profileItem is expected to be in profile.Items.
            int index = profile.Items.IndexOf(profileItem);
            byte[] bits = profile.GetMatchRecordForID(ID);
            // A null record means this user has no match data for the profile, so no item can
            // match.
            if (bits == null)
            {
                return false;
            }

            // For index 10, byteIndex is 1 and bitIndex is 2. Shifting bits[1] left by 2 moves its
            // 0x20 bit into the 0x80 position that the mask tests.
            int byteIndex = index / 8;
            int bitIndex  = index % 8;
            return (bits[byteIndex] << bitIndex & 0x80) == 0x80;
        }
        
        #endregion

        #region Private Methods - Object Management

        //========================================================
        // CalcSharedProfiles
        //========================================================
        private void CalcSharedProfiles()
        {
            // A profile counts as shared when it holds a match record for this ID, which is the
            // same test HasMatchingProfileItem relies on.
            _sharedProfiles = new ArrayList();
            foreach (Profile profile in _app.DataMgr.Profiles)
            {
                if (profile.GetMatchRecordForID(ID) != null)
                {
                    _sharedProfiles.Add(profile);
                }
            }
        }

        //========================================================
        // CalcSharedFriends
        //========================================================
        private void CalcSharedFriends()
        {
            // The break adds each friend at most once, even if this ID appears more than once in
            // its FriendOfFriendIDs.
            _sharedFriends = new ArrayList();
            foreach (Friend friend in _app.DataMgr.Friends)
            {
                foreach (int id in friend.FriendOfFriendIDs)
                {
                    if (ID == id)
                    {
                        _sharedFriends.Add(friend);
                        break;
                    }
                }
            }

            // Friends without a user entry are counted too, so FriendScore covers both DataMgr
            // lists.
            foreach (Friend friend in _app.DataMgr.NonUserFriends)
            {
                foreach (int id in friend.FriendOfFriendIDs)
                {
                    if (ID == id)
                    {
                        _sharedFriends.Add(friend);
                        break;
                    }
                }
            }
        }

        #endregion
	}
}
