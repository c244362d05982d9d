/*
 * Holds a user's id, name, availability, tag line, match profile and timestamp, and converts them
 * to and from a byte record. Each entry in the record is a one-byte length followed by that many
 * UTF-8 bytes of "key=value". ToData writes the fields in this form, and the byte-array
 * constructor reads them back. The constructor starts from default values and overwrites each one
 * whose key it finds, so keys absent from the data keep their defaults.
 */
using System;
using System.Collections;
using log4net;

namespace Valsaza {

    internal class ValsazaTextRecord
    {
        #region Class Variables
        private static readonly ILog _logger = LogManager.GetLogger(typeof(ValsazaTextRecord));
        #endregion

        #region Instance Variables
        private int    _valsazaID;
        private string _fullName;
        private int    _availability;
        private string _tagLine;
 
        private int    _matchProfileID;
        private long   _timeStamp;
        #endregion

        #region Constructor
		public ValsazaTextRecord(int id, string fullName, int availability, string tagLine, int matchProfileID, long timeStamp)
		{
			_valsazaID        = id;
			_fullName       = fullName;

			_availability   = availability;
			_tagLine        = tagLine;

			_matchProfileID = matchProfileID;
			_timeStamp      = timeStamp;
		}

		public ValsazaTextRecord(byte[] data)
		{
			// ToData leaves out matchProfileID when it is invalid, and the default set here
			// restores it on parsing.
			_valsazaID        = User.InvalidUserID;

			_fullName       = "";
			_availability   = SettingsMgr.AcceptAllAvailability;
			_tagLine        = "";
			_matchProfileID = Profile.InvalidProfileID;

			_timeStamp      = 0;

			// Each step skips the length byte plus the entry it counts. For example, at i=0 with
			// data[0]=4 the entry is bytes 1 to 4, and the next length byte is at 5. An empty
			// array yields only the defaults.
			for (int i=0; i < data.Length; i += data[i] + 1)
			{
				// A length running past the end of the array ends parsing and keeps whatever was
				// read before it.
				if (data[i] > data.Length - (i + 1))
				{
					break;
				}

				string propPair = System.Text.Encoding.UTF8.GetString(data, i+1, data[i]);

				int propEqLoc = propPair.IndexOf('=');

				// Entries without '=' are skipped, as are unknown keys such as txtvers, and a
				// repeated key keeps its last value.
				if (propEqLoc != -1)
				{
					string prop = propPair.Substring(0, propEqLoc);
					string val  = propPair.Substring(propEqLoc + 1);

					if (prop.Equals("id"))
                    {
                        // Int32.Parse throws on a value that is not a whole number, so one bad
                        // numeric entry fails the whole constructor.
                        ValsazaID = Int32.Parse(val);
                    }
					else if (prop.Equals("fullName"))
					{
						FullName = val;
					}
					else if (prop.Equals("availability"))
					{
						Availability = Int32.Parse(val);
					}
					else if (prop.Equals("tagLine"))
					{
						TagLine = val;
					}

					else if (prop.Equals("matchProfileID"))
					{
						MatchProfileID = Int32.Parse(val);
					}
					else if (prop.Equals("timeStamp"))
					{
						TimeStamp = Int64.Parse(val);
					}
				}
			}
		}
		#endregion


		#region Public Properties

		public int ValsazaID
		{
			get { return _valsazaID; }
			set { _valsazaID = value; }
		}

        public int Availability
        {
            get { return _availability; }
            set { _availability = value; }
        }

        public string FullName
        {
            get { return _fullName; }
            set { _fullName = value; }
        }

        public string TagLine
        {
            get { return _tagLine; }
            set { _tagLine = value; }
        }
		
		public int MatchProfileID
		{
			get { return _matchProfileID; }
			set { _matchProfileID = value; }
		}
		
		public long TimeStamp
		{
			get { return _timeStamp; }
			set { _timeStamp = value; }
		}

		#endregion

		#region Public Methods
		public byte[] ToData()
		{
			IList rawProps = new ArrayList();

			rawProps.Add(System.Text.Encoding.UTF8.GetBytes("txtvers=1"));
			rawProps.Add(System.Text.Encoding.UTF8.GetBytes("id=" + ValsazaID));
			rawProps.Add(System.Text.Encoding.UTF8.GetBytes("fullName=" + FullName));

			rawProps.Add(System.Text.Encoding.UTF8.GetBytes("availability=" + Availability));
			rawProps.Add(System.Text.Encoding.UTF8.GetBytes("tagLine=" + TagLine));

			if (MatchProfileID != Profile.InvalidProfileID)
			{
				rawProps.Add(System.Text.Encoding.UTF8.GetBytes("matchProfileID=" + MatchProfileID));
			}
			rawProps.Add(System.Text.Encoding.UTF8.GetBytes("timeStamp=" + TimeStamp));

			// An entry's length is one byte, so a longer entry is cut at the last whole character
			// that fits in 255 bytes.
			for (int i = 0; i < rawProps.Count; i++)
			{
				byte[] prop = (byte[])rawProps[i];
				if (prop.Length > 255)
				{
					// Index 255 is the first byte past the limit. If it is a continuation byte
					// (10xxxxxx), the loop steps back to that character's lead byte, so a two-byte
					// character at bytes 254 and 255 leaves 254 bytes.
					int length = 255;
					while ((prop[length] & 0xC0) == 0x80) length--;
					byte[] cut = new byte[length];
					Array.Copy(prop, cut, length);
					rawProps[i] = cut;
				}
			}

			// The total is one length byte per entry plus the entry bytes, so "id=5" takes five
			// bytes in all.
			int dataLength = rawProps.Count;

			foreach (byte[] prop in rawProps)
			{
				dataLength += prop.Length;
			}

			int curPos = 0;
			byte[] result = new byte[dataLength];

			foreach (byte[] prop in rawProps)
			{
				result[curPos++] = (byte)prop.Length;

				Array.Copy(prop, 0, result, curPos, prop.Length);
				curPos += prop.Length;
			}

			return result;
		}

		#endregion
	}
}
