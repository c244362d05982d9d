/*
 * Builds a friend record from one friend element: its name, optional id, confirm flag, comment and
 * the IDs of that friend's own friends, read from child elements.
 */
using System;
using System.Xml;
using System.Collections;
using System.Text;

namespace Valsaza
{
	public class Friend
	{
		public Friend(XmlElement elem)
		{
			_name = elem.GetAttribute("name");

			// A missing or empty id attribute gives User.InvalidUserID, which IsValsazaUser and
			// DataMgr.LoadFriends treat as a non-user; a non-numeric one throws.
			if (!elem.GetAttribute("id").Equals(""))
			{
				_id = Int32.Parse(elem.GetAttribute("id"));
			}
			else
			{
				_id = User.InvalidUserID;
			}

			// Only the exact text "true" sets the flag; any other value leaves it false.
			if (elem.GetAttribute("confirm").Equals("true"))
			{
				_needsConfirmation = true;
			}

			IList fofIDs = new ArrayList();

			foreach (XmlNode child in elem.ChildNodes)
			{
				if (child.NodeType == XmlNodeType.Element)
				{
					XmlElement childElem = (XmlElement)child;

					// With several comment elements the last one wins; each id element adds one
					// friend-of-friend ID in document order.
					if (childElem.Name.Equals("comment"))
					{
						_comment = childElem.InnerText;
					}
					else if (childElem.Name.Equals("id"))
					{
						fofIDs.Add(Int32.Parse(childElem.InnerText));
					}
				}
			}

			// The IDs are copied into a fixed array in the order they were read.
			_fofIDs = new int[fofIDs.Count];
			fofIDs.CopyTo(_fofIDs, 0);
		}

		public string Name
		{
			get { return _name; }
		}

		public int ID
		{
			get { return _id; }
		}

		public string Comment
		{
			get { return _comment; }
		}

		public bool NeedsConfirmation
		{
			get { return _needsConfirmation; }
		}

		public int []FriendOfFriendIDs
		{
			get { return _fofIDs; }
		}

		public bool IsValsazaUser
		{
			get
			{
				return this.ID != User.InvalidUserID;
			}
		}

		public override string ToString()
		{
			return this.Name;
		}

		public string ToDebugString()
		{
			StringBuilder buf = new StringBuilder();
			buf.Append(this.Name + StringUtils.NewLine);
			if (this.ID != User.InvalidUserID)
			{
				buf.Append("  id: " + this.ID + StringUtils.NewLine);
			}

			buf.Append("  friend ids:");
			foreach (int friendID in FriendOfFriendIDs)
			{
				buf.Append(" " + friendID);
			}

			buf.Append(StringUtils.NewLine);

			return buf.ToString();
		}

		private string _name;
		private int _id;
		private string _comment;
		private bool _needsConfirmation;
		private int []_fofIDs;
	}
}
