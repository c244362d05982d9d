/*
 * Keeps a client session with an XMPP server and exchanges Valsaza presence, chat, room-directory
 * and nearby-MAC stanzas over it. While the manager is open and not connected, a Forms timer
 * started by Open launches a connect thread. That thread opens the TCP socket, queues the stream
 * header and, on the UI thread, starts an input thread and an output thread. The input thread
 * feeds the socket to an Expat SAX parser with this object as handler; the handlers rebuild each
 * top-level stanza as an XmlElement, drive the login and room-entry states and raise the public
 * delegates. Outgoing XML from any thread goes into a locked buffer that the output thread drains
 * to the socket; a lost stream tears the IO threads down and re-arms the connect timer, while
 * Close stops everything.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using log4net;
using Org.System.Xml.Sax;
using Kds.Xml.Expat;
using Org.System.Xml.Sax.Helpers;

namespace Valsaza
{
	/// <summary>
	/// Handles communication with the Jabber XMPP presence server.
	/// </summary>
	public class JabberMgr : DefaultHandler
	{
		public static readonly int              ServerPort = 5222;
		/// <summary>
		/// The first tick of each timer uses its Initial value; the handlers then switch to the
		/// matching writable value, so changes to those take effect from the second tick on.
		/// </summary>
		public static readonly int              ConnectTimerInitialIntervalSecs = 10;
		public static readonly int              MacTimerInitialIntervalSecs = 5;
		public static int                       ConnectTimerIntervalSecs = 30;
		public static int                       MacTimerIntervalSecs = 30;
		/// <summary>
		/// A MAC missing from a scan stays in the reported set until its CreatedTime is this many
		/// seconds old.
		/// </summary>
		public static int                       MacExpirySecs = 300;
		private static readonly ILog            _logger = LogManager.GetLogger(typeof(JabberMgr));
		/// <summary>
		/// Every session joins this room; GetRoomID turns the name into the room node "nearby".
		/// </summary>
		private static readonly string          NearbyRoomName = "Nearby";

		/// <summary>
		/// Read-only view over a received stanza element; the attribute getters map an absent or
		/// empty attribute to null, since GetAttribute returns an empty string for both.
		/// </summary>
		public class Packet
		{
			private XmlElement _elem;

			public Packet(XmlElement elem)
			{
				_elem = elem;
			}

			public string ID
			{
				get
				{
					string value = _elem.GetAttribute("id");
					return value.Length == 0 ? null : value;
				}
			}

			public string Type
			{
				get
				{
					string value = _elem.GetAttribute("type");
					return value.Length == 0 ? null : value;
				}
			}

			public string From
			{
				get
				{
					string value = _elem.GetAttribute("from");
					return value.Length == 0 ? null : value;
				}
			}

			/// <summary>
			/// Takes the resource part of a room address as the user id: "room@conf/42" splits on
			/// '@' and '/' into three parts and yields 42; a missing or extra separator, or a
			/// non-numeric resource, yields User.InvalidUserID.
			/// </summary>
			public int FromValsazaID
			{
				get
				{
					if (StringUtils.IsNullOrEmpty(From))
						return User.InvalidUserID;
					string[] parts = From.Split('@', '/');
					if (parts.Length != 3)
						return User.InvalidUserID;
					try { return Int32.Parse(parts[2]); } catch {}
					return User.InvalidUserID;
				}
			}

			public string To
			{
				get
				{
					string value = _elem.GetAttribute("to");
					return value.Length == 0 ? null : value;
				}
			}

			public XmlElement Element
			{
				get { return _elem; }
			}
		}

		public class IQ : Packet
		{
			public IQ(XmlElement elem) : base(elem)
			{
			}

			/// <summary>
			/// GetElementsByTagName searches all descendants, so this is the first error element at
			/// any depth, or null.
			/// </summary>
			public XmlElement Error
			{
				get
				{
					return Element.GetElementsByTagName("error").Count == 0 ? null : (XmlElement)Element.GetElementsByTagName("error")[0];
				}
			}
		}

		public class DirectoryIQ : IQ
		{
			public DirectoryIQ(XmlElement elem) : base(elem)
			{
			}

			/// <summary>
			/// Returns the name attribute of every item descendant in document order; an item
			/// without a name contributes an empty string.
			/// </summary>
			public IList Rooms
			{
				get
				{
					IList rooms = new ArrayList();
					foreach (XmlElement elem in Element.GetElementsByTagName("item"))
						rooms.Add(elem.GetAttribute("name"));
					return rooms;
				}
			}
		}

		public class Presence : Packet
		{
			public Presence(XmlElement elem) : base(elem)
			{
			}

			public string Status
			{
				get
				{
					return Element.GetElementsByTagName("status").Count == 0 ?
						null :
						Element.GetElementsByTagName("status")[0].InnerText;
				}
			}

			/// <summary>
			/// These getters look only at the first x element whose xmlns is "valsaza:presence"; if
			/// that one lacks the wanted child the result is null, even when a later matching x has
			/// it. The xmlns check works as a plain attribute because the reader parses with
			/// namespaces off.
			/// </summary>
			public string Availability
			{
				get
				{
					string availability = null;
					foreach (XmlElement elem in Element.GetElementsByTagName("x"))
					{
						if (!"valsaza:presence".Equals(elem.GetAttribute("xmlns")))
							continue;
						if (elem.GetElementsByTagName("availability").Count == 0)
							break;
						availability = elem.GetElementsByTagName("availability")[0].InnerText;
						break;
					}
					return availability;
				}
			}

			public string FullName
			{
				get
				{
					string fullName = null;
					foreach (XmlElement elem in Element.GetElementsByTagName("x"))
					{
						if (!"valsaza:presence".Equals(elem.GetAttribute("xmlns")))
							continue;
						if (elem.GetElementsByTagName("fullName").Count == 0)
							break;
						fullName = elem.GetElementsByTagName("fullName")[0].InnerText;
						break;
					}
					return fullName;
				}
			}

			public string MatchProfileID
			{
				get
				{
					string matchProfileID = null;
					foreach (XmlElement elem in Element.GetElementsByTagName("x"))
					{
						if (!"valsaza:presence".Equals(elem.GetAttribute("xmlns")))
							continue;
						if (elem.GetElementsByTagName("matchProfileID").Count == 0)
							break;
						matchProfileID = elem.GetElementsByTagName("matchProfileID")[0].InnerText;
						break;
					}
					return matchProfileID;
				}
			}

			public string TimeStamp
			{
				get
				{
					string timeStamp = null;
					foreach (XmlElement elem in Element.GetElementsByTagName("x"))
					{
						if (!"valsaza:presence".Equals(elem.GetAttribute("xmlns")))
							continue;
						if (elem.GetElementsByTagName("timeStamp").Count == 0)
							break;
						timeStamp = elem.GetElementsByTagName("timeStamp")[0].InnerText;
						break;
					}
					return timeStamp;
				}
			}
		}

		public class Message : Packet
		{
			public Message(XmlElement elem) : base(elem)
			{
			}

			/// <summary>
			/// Null only when there is no body element at all; an empty body element yields an
			/// empty string.
			/// </summary>
			public string Body
			{
				get
				{
					return Element.GetElementsByTagName("body").Count == 0 ?
						null :
						Element.GetElementsByTagName("body")[0].InnerText;
				}
			}

			/// <summary>
			/// True when the first valsaza:message:chat x element has any typing child; other x
			/// elements are skipped.
			/// </summary>
			public bool IsTyping
			{
				get
				{
					bool isTyping = false;
					foreach (XmlElement elem in Element.GetElementsByTagName("x"))
					{
						if (!"valsaza:message:chat".Equals(elem.GetAttribute("xmlns")))
							continue;
						isTyping = (elem.GetElementsByTagName("typing").Count > 0);
						break;
					}
					return isTyping;
				}
			}

			/// <summary>
			/// Decodes the first picture element under the chat extension from base64; malformed
			/// text is swallowed and gives null.
			/// </summary>
			public byte[] Picture
			{
				get
				{
					byte[] picture = null;
					foreach (XmlElement elem in Element.GetElementsByTagName("x"))
					{
						if (!"valsaza:message:chat".Equals(elem.GetAttribute("xmlns")))
							continue;
						if (elem.GetElementsByTagName("picture").Count == 0)
							break;
						try
						{
							string text = elem.GetElementsByTagName("picture")[0].InnerText;
							picture = Convert.FromBase64String(text);
						}
						catch {}
						break;
					}
					return picture;
				}
			}
		}

		public enum JabberState
		{
			NotConnected,
			Connecting,
			Connected,
			LoggingIn,
			LoggedIn,
			EnteringRoom,
			EnteredRoom
		}

		/// <summary>
		/// These delegates are invoked directly on the thread that raises them: the input thread
		/// for stanzas, and the connect, input or UI thread for state changes.
		/// </summary>
		public delegate void PresenceHandler(Presence presence);
		public PresenceHandler        OnPresence;
		public delegate void MessageHandler(Message message);
		public MessageHandler         OnMessage;
		public delegate void DirectoryIQHandler(DirectoryIQ iq);
		public DirectoryIQHandler     OnDirectoryIQ;
		public delegate void StateChangedHandler(JabberState oldState, JabberState newState);
		public StateChangedHandler    OnStateChanged;

		private App                   _app;
		private string                _server;
		private TcpClient             _tcpClient;
		private JabberState           _state;
		private bool                  _isOpen;
		private Thread                _connectThread;
		private Thread                _inputThread;
		private Thread                _outputThread;
		/// <summary>
		/// Guards _outputBuffer and is the monitor that OutputData pulses and OutputThread waits
		/// on.
		/// </summary>
		private object                _outputBufferLock = new Object();
		private StringBuilder         _outputBuffer = new StringBuilder();
		/// <summary>
		/// Parse state shared by the SAX handlers: _inputDoc holds the stanza being built and
		/// _inputElem the innermost open element, null between stanzas.
		/// </summary>
		private XmlDocument           _inputDoc;
		private XmlElement            _inputElem;
		private System.Windows.Forms.Timer _connectTimer;
		private System.Windows.Forms.Timer _macTimer;
		/// <summary>
		/// MAC string to NdisMgr.MacAddressInfo for nearby addresses, rebuilt on each scan read;
		/// null until the IO threads start.
		/// </summary>
		private Hashtable             _macInfos;
		/// <summary>
		/// True when the next MAC tick should read scan results, false when it should start a new
		/// scan.
		/// </summary>
		private bool                  _isScanningMacs;
		/// <summary>
		/// Set by the input thread while parsing; OnIQ aborts and clears it when login fails.
		/// </summary>
		private ExpatReader           _reader;
		private string                _location;

		public JabberMgr(App app)
		{
			_app = app;
			_state = JabberState.NotConnected;
		}

		/// <summary>
		/// Repeated calls do nothing; the first connect attempt happens on the connect timer's
		/// first tick, ConnectTimerInitialIntervalSecs later, not here.
		/// </summary>
		public void Open()
		{
			if (IsOpen)
				return;
			_isOpen = true;

			_server = _app.SettingsMgr.PresenceServer;
			_macInfos = null;

			_macTimer = new System.Windows.Forms.Timer();
			_macTimer.Tick += OnMacTimer;

			_connectTimer = new System.Windows.Forms.Timer();
			_connectTimer.Tick += OnConnectTimer;
			_connectTimer.Interval = ConnectTimerInitialIntervalSecs*1000;
			_connectTimer.Enabled = true;
		}

		/// <summary>
		/// Clears _isOpen first so the connect, input and output threads, which check IsOpen as
		/// they end, neither log their shutdown errors nor re-arm the timer or tear down again.
		/// </summary>
		public void Close()
		{
			if (!IsOpen)
				return;
			_isOpen = false;

			DestroyConnectThread();
			DestroyIOThreads();

			if (_connectTimer != null)
			{
				_connectTimer.Dispose();
				_connectTimer = null;
			}

			if (_macTimer != null)
			{
				_macTimer.Dispose();
				_macTimer = null;
			}

			_macInfos = null;
			_isScanningMacs = false;
		}

		public bool IsOpen
		{
			get { return _isOpen; }
		}

		public string Server
		{
			get { return _server; }
		}

		/// <summary>
		/// Room addresses built below take the form room@ConferenceServer/nickname, with a Valsaza
		/// user id as the nickname.
		/// </summary>
		public string ConferenceServer
		{
			get { return "conference." + Server; }
		}

		public JabberState State
		{
			get { return _state; }
		}

		/// <summary>
		/// The location chosen in the Location dialog (null for none). Its room is entered as
		/// well as the Nearby room, and the room of the previous location is left.
		/// </summary>
		public string Location
		{
			get { return _location; }
			set
			{
				// Leaves the previous location's room with an unavailable presence before joining
				// the new one; assigning the same value leaves and rejoins, and null only leaves.
				if (_location != null)
				{
					XmlDocument doc = new XmlDocument();
					XmlElement presenceElem = doc.CreateElement("presence");
					presenceElem.SetAttribute("to", GetRoomID(_location)+"@"+ConferenceServer+"/"+_app.DataMgr.ValsazaID);
					presenceElem.SetAttribute("type", "unavailable");
					OutputData(presenceElem.OuterXml);
				}
				_location = value;
				if (_location != null)
					UpdateRoomPresence(GetRoomID(_location)+"@"+ConferenceServer+"/"+_app.DataMgr.ValsazaID);
			}
		}

		/// <summary>
		/// Sends a message (body can be empty) to another user. The type parameter can be:
		/// * "chat" --> simple chat message
		/// * "typing" --> user is typing (the body can be the current text in the typing area) (optional)
		/// * "picture" --> the body is a base64 encoded string of the picture (JPEG encoded)
		/// </summary>
		/// <param name="userID"></param>
		/// <param name="type"></param>
		/// <param name="body"></param>
		public void SendJabberMessage(int userID, string type, string body)
		{
			// The recipient is addressed by nickname inside the Nearby room, so delivery goes
			// through the conference service.
			string to = GetRoomID(NearbyRoomName) + "@" + _app.JabberMgr.ConferenceServer + "/" + userID;
			XmlDocument doc = new XmlDocument();
			XmlElement messageElem = doc.CreateElement("message");
			messageElem.SetAttribute("to", to);
			messageElem.SetAttribute("type", "chat");
			XmlElement bodyElem = doc.CreateElement("body");
			messageElem.AppendChild(bodyElem);
			// Only "chat" fills the body; any other type leaves the body empty and puts the text
			// in an extension child named after the type, which is what Message.IsTyping and
			// Message.Picture read back.
			if (type.Equals("chat"))
			{
				bodyElem.InnerText = body;
			}
			else
			{
				XmlElement xElem = doc.CreateElement("x");
				xElem.SetAttribute("xmlns", "valsaza:message:chat");
				messageElem.AppendChild(xElem);
				XmlElement typeElem = doc.CreateElement(type);
				typeElem.InnerText = body;
				xElem.AppendChild(typeElem);
			}
			OutputData(messageElem.OuterXml);
		}

		public void GetDirectory()
		{
			XmlDocument doc = new XmlDocument();
			XmlElement iqElem = doc.CreateElement("iq");
			iqElem.SetAttribute("type", "get");
			iqElem.SetAttribute("to", _app.JabberMgr.ConferenceServer);
			// The fixed id "Directory" is how OnIQ recognises the reply and routes it to
			// OnDirectoryIQ.
			iqElem.SetAttribute("id", "Directory");
			XmlElement queryElem = doc.CreateElement("query");
			queryElem.SetAttribute("xmlns", "http://jabber.org/protocol/disco#items");
			iqElem.AppendChild(queryElem);
			OutputData(iqElem.OuterXml);
		}

		public void UpdateRoomPresence(string to)
		{
			// Without a target the presence goes to the bare Nearby room address, with no
			// nickname.
			if (to == null)
				to = GetRoomID(NearbyRoomName) + "@" + ConferenceServer;

			XmlDocument doc = new XmlDocument();
			XmlElement presenceElem = doc.CreateElement("presence");
			presenceElem.SetAttribute("to", to);

			XmlElement statusElem = doc.CreateElement("status");
			statusElem.InnerText = _app.PresenceMgr.TagLine;
			presenceElem.AppendChild(statusElem);

			XmlElement priorityElem = doc.CreateElement("priority");
			priorityElem.InnerText = "0";
			presenceElem.AppendChild(priorityElem);

			XmlElement xElem = doc.CreateElement("x");
			xElem.SetAttribute("xmlns", "valsaza:presence");
			presenceElem.AppendChild(xElem);

			XmlElement availabilityElem = doc.CreateElement("availability");
			availabilityElem.InnerText = _app.PresenceMgr.Availability.ToString();
			xElem.AppendChild(availabilityElem);

			// matchProfileID is left out when no profile is set, so Presence.MatchProfileID then
			// returns null on the receiving side.
			if (_app.PresenceMgr.MatchProfileID != Profile.InvalidProfileID)
			{
				XmlElement matchProfileIDElem = doc.CreateElement("matchProfileID");
				matchProfileIDElem.InnerText = _app.PresenceMgr.MatchProfileID.ToString();
				xElem.AppendChild(matchProfileIDElem);
			}

			XmlElement fullNameElem = doc.CreateElement("fullName");
			fullNameElem.InnerText = _app.PresenceMgr.DisplayName;
			xElem.AppendChild(fullNameElem);

			XmlElement timeStampElem = doc.CreateElement("timeStamp");
			timeStampElem.InnerText = _app.PresenceMgr.PresenceTimeStamp.ToString();
			xElem.AppendChild(timeStampElem);

			OutputData(presenceElem.OuterXml);
		}

		// Sax event handlers
		public override void StartElement(string uri, string localName, string qName, IAttributes atts)
		{
			// The first element of the connection is the stream root: it gets a throwaway
			// document, is passed to OnStreamBegin and never stays open, so _inputElem remains
			// null and each later top-level element starts a fresh stanza document.
			bool first = (_inputDoc == null);
			if (_inputDoc == null)
				_inputDoc = new XmlDocument();
			XmlElement elem = _inputDoc.CreateElement(qName);
			for (int i = 0; i < atts.Length; i++)
				elem.SetAttribute(atts.GetQName(i), atts.GetValue(i));
			if (first)
			{
				_inputDoc.AppendChild(elem);
				OnStreamBegin(elem);
				_inputDoc = new XmlDocument();
				return;
			}
			// A null _inputElem means a new stanza begins, so the element becomes the document
			// root; otherwise it nests under the innermost open element, which it then replaces.
			if (_inputElem == null)
				_inputDoc.AppendChild(elem);
			else
				_inputElem.AppendChild(elem);
			_inputElem = elem;
		}

		public override void EndElement(string uri, string localName, string qName)
		{
			// With no open stanza element, the only element that can close is the stream root.
			if (_inputElem == null)
			{
				OnStreamEnd();
			}
			else if (_inputElem == _inputDoc.DocumentElement) // DocumentElement
			{
				// Closing the stanza's root completes it; it is dispatched by name and the parse
				// state is reset for the next one, and stanzas with other names are dropped.
				_logger.Debug("received " + _inputElem.OuterXml);
				if (_inputElem.Name.Equals("iq"))
				{
					OnIQ(new IQ(_inputElem));
					// A failed login leaves _reader null; the handler then returns without
					// resetting state, which the input thread's finally clears when the parse
					// ends.
					if (_reader == null)
						return;
				}
				else if (_inputElem.Name.Equals("presence"))
				{
					// Any presence received while entering the room is taken as the room's
					// confirmation of entry.
					if (State == JabberState.EnteringRoom)
						SetState(JabberState.EnteredRoom);
					if (OnPresence != null)
						OnPresence(new Presence(_inputElem));
				}
				else if (_inputElem.Name.Equals("message"))
				{
					if (OnMessage != null)
						OnMessage(new Message(_inputElem));
				}
				_inputDoc = new XmlDocument();
				_inputElem = null;
			}
			else
			{
				// Closing a nested element moves back to its parent.
				_inputElem = (XmlElement)_inputElem.ParentNode;
			}
		}

		/// <summary>
		/// The parser may report text in several chunks; each becomes its own text node, and
		/// InnerText joins them.
		/// </summary>
		public override void Characters(char[] text, int start, int length)
		{
			// Text between stanzas has no element; text is added beside any child elements.
			if (_inputElem != null)
				_inputElem.AppendChild(_inputDoc.CreateTextNode(new string(text, start, length)));
		}

		/// <summary>
		/// Overload with an argument array so the method can be wrapped in a MethodCallInvoker;
		/// CreateIOThreads and DestroyIOThreads use the same pattern.
		/// </summary>
		private void EnableConnectTimer(object[] args)
		{
			EnableConnectTimer();
		}

		private void EnableConnectTimer()
		{
			// Called from the connect and input threads; the timer belongs to the UI thread, so
			// the call is re-dispatched there and re-enters this method.
			if (Thread.CurrentThread != _app.MainThread)
			{
				_app.MainForm.ControlInvoker.Invoke(new MethodCallInvoker(EnableConnectTimer), null);
				return;
			}
			_connectTimer.Enabled = true;
		}

		private void CreateIOThreads(object[] args)
		{
			CreateIOThreads();
		}

		private void CreateIOThreads()
		{
			if (Thread.CurrentThread != _app.MainThread)
			{
				_app.MainForm.ControlInvoker.Invoke(new MethodCallInvoker(CreateIOThreads), null);
				return;
			}
			// A fresh MAC table and an already started scan mean the first MAC tick,
			// MacTimerInitialIntervalSecs later, reads results instead of starting a scan.
			_macInfos = new Hashtable();
			_isScanningMacs = true;
			_app.NdisMgr.StartScan();
			_macTimer.Interval = MacTimerInitialIntervalSecs*1000;
			_macTimer.Enabled = true;
			// Background threads do not keep the process alive on exit.
			_inputThread = new Thread(InputThread);
			_inputThread.IsBackground = true;
			_outputThread = new Thread(OutputThread);
			_outputThread.IsBackground = true;
			_inputThread.Start();
			_outputThread.Start();
		}

		private void DestroyIOThreads(object[] args)
		{
			DestroyIOThreads();
		}

		private void DestroyIOThreads()
		{
			if (Thread.CurrentThread != _app.MainThread)
			{
				_app.MainForm.ControlInvoker.Invoke(new MethodCallInvoker(DestroyIOThreads), null);
				return;
			}
			_macTimer.Enabled = false;
			// Copied to a local because the thread sets the field to null as it finishes.
			Thread inputThread = _inputThread;
			if (inputThread != null)
			{
				// Close the stream so that the input thread stops reading, and ignore any error.
				try
				{
					_tcpClient.GetStream().Close();
				}
				catch
				{
				}
				_tcpClient = null;
				// The input thread may be waiting for this thread to handle a stanza, so this
				// thread's messages run while it ends.
				while (!inputThread.Join(50))
					Application.DoEvents();
			}
			Thread outputThread = _outputThread;
			if (outputThread != null)
			{
				// Abort raises a ThreadAbortException in the output thread, whether it waits or
				// writes; its catch logs that only while the manager is open.
				outputThread.Abort();
				outputThread.Join();
			}
			// Ends in NotConnected, the state OnConnectTimer requires before it starts another
			// attempt.
			SetState(JabberState.NotConnected);
		}

		private void DestroyConnectThread()
		{
			// Copied to a local because ConnectThread sets the field to null as it finishes.
			Thread connectThread = _connectThread;
			if (connectThread != null)
			{
				// Make the thread abort if it is in a blocking operation
				try { _tcpClient.GetStream().Close(); } catch {}
				_tcpClient = null;
				// The connect thread may be waiting for this thread to run CreateIOThreads, so this
				// thread's messages run while it ends.
				while (!connectThread.Join(50))
					Application.DoEvents();
			}
		}

		/// <summary>
		/// Room node from a display name, spaces removed and lowercased: "Main Hall" becomes
		/// "mainhall".
		/// </summary>
		private string GetRoomID(string roomName)
		{
			return roomName.Replace(" ", "").ToLower();
		}

		/// <summary>
		/// Raises OnStateChanged on the calling thread, even when the state does not change.
		/// </summary>
		private void SetState(JabberState state)
		{
			JabberState oldState = State;
			_state = state;
			if (OnStateChanged != null)
				OnStateChanged(oldState, State);
		}

		/// <summary>
		/// Non-SASL digest login: the digest is the SHA-1 of the stream id followed by the
		/// password, written as lowercase hex with BitConverter's dashes removed, 40 characters for
		/// the 20-byte hash.
		/// </summary>
		private void Login(string streamID)
		{
			byte[] buffer = Encoding.UTF8.GetBytes(streamID + _app.SettingsMgr.Password);
			byte[] hashBuffer = new System.Security.Cryptography.SHA1CryptoServiceProvider().ComputeHash(buffer);
			string digest = BitConverter.ToString(hashBuffer).Replace("-", "").ToLower();
			XmlDocument doc = new XmlDocument();
			XmlElement iq = doc.CreateElement("iq");
			iq.SetAttribute("type", "set");
			// The id is the string "LoggingIn", which OnIQ matches to pick out the reply to this
			// request.
			iq.SetAttribute("id", JabberState.LoggingIn.ToString());
			XmlElement queryElem = doc.CreateElement("query");
			queryElem.SetAttribute("xmlns", "jabber:iq:auth");
			iq.AppendChild(queryElem);
			XmlElement usernameElem = doc.CreateElement("username");
			usernameElem.InnerText = _app.SettingsMgr.Username;
			queryElem.AppendChild(usernameElem);
			XmlElement digestElem = doc.CreateElement("digest"); // we are using digest instead of password field, because we are sending this over an unencrypted connection
			digestElem.InnerText = digest;
			queryElem.AppendChild(digestElem);
			XmlElement resourceElem = doc.CreateElement("resource");
			resourceElem.InnerText = "Valsaza";
			queryElem.AppendChild(resourceElem);
			OutputData(iq.OuterXml);
			// The reply is parsed by the input thread, which is the thread running this from
			// OnStreamBegin, so it cannot be handled before the state changes.
			SetState(JabberState.LoggingIn);
		}

		private void EnterRoom()
		{
			string to = GetRoomID(NearbyRoomName)+"@"+ConferenceServer+"/"+_app.DataMgr.ValsazaID;
			UpdateRoomPresence(to);
			SetState(JabberState.EnteringRoom);
		}

		/// <summary>
		/// Sent to this user's own nickname in the Nearby room. With no change the query is empty;
		/// after a change it lists every MAC held, not only the differences, with ssid and
		/// associated attributes only when they apply.
		/// </summary>
		private void SendMacIQ(bool hasChanged)
		{
			string to = GetRoomID(NearbyRoomName)+"@"+ConferenceServer+"/"+_app.DataMgr.ValsazaID;
			XmlDocument doc = new XmlDocument();
			XmlElement iqElem = doc.CreateElement("iq");
			iqElem.SetAttribute("type", "set");
			iqElem.SetAttribute("to", to);
			XmlElement queryElem = doc.CreateElement("query");
			queryElem.SetAttribute("xmlns", "valsaza:iq:mac");
			iqElem.AppendChild(queryElem);
			if (hasChanged)
			{
				foreach (string mac in _macInfos.Keys)
				{
					NdisMgr.MacAddressInfo info = (NdisMgr.MacAddressInfo)_macInfos[mac];
					XmlElement macElem = doc.CreateElement("mac");
					macElem.InnerText = mac;
					if (!StringUtils.IsNullOrEmpty(info.Ssid))
						macElem.SetAttribute("ssid", info.Ssid);
					if (info.IsAssociated)
						macElem.SetAttribute("associated", "true");
					queryElem.AppendChild(macElem);
				}
			}
			OutputData(iqElem.OuterXml);
		}

		private void OnConnectTimer(object state, EventArgs eventArgs)
		{
			// The timer turns itself off once closed or while a connection exists;
			// EnableConnectTimer re-arms it after a failed connect or a lost stream.
			if (!IsOpen || State != JabberState.NotConnected)
			{
				_connectTimer.Enabled = false;
				return;
			}
			// Later ticks use the regular interval. While the adapter is in ad hoc mode with no
			// separate hotspot adapter, the tick returns with the timer still running, so the
			// check repeats every ConnectTimerIntervalSecs.
			_connectTimer.Interval = ConnectTimerIntervalSecs*1000;

			// If the proximity network is created, we connect to the proximity network,
			// otherwise we connect to the presence network.
			if (_app.NdisMgr.IsAdHocMode && !_app.NdisMgr.HasSeparateHotspotAndProximityAdapters)
				return;

			// Disabled before the attempt so the timer cannot start a second one meanwhile.
			_connectTimer.Enabled = false;

			// Connect to presence network
			DestroyConnectThread();
			// DestroyConnectThread first waits out any earlier connect thread, so only one runs at
			// a time.
			_connectThread = new Thread(ConnectThread);
			_connectThread.IsBackground = true;
			_connectThread.Start();
		}

		private void OnMacTimer(object state, EventArgs eventArgs)
		{
			if (!IsOpen)
			{
				_macTimer.Enabled = false;
				return;
			}
			_macTimer.Interval = MacTimerIntervalSecs*1000;

			// Before room entry the tick returns without toggling, so the pending read waits for a
			// later tick.
			if (State < JabberState.EnteringRoom)
				return;

			// Alternate between scanning and not scanning for Macs
			if (_isScanningMacs)
			{
				bool changed = false;
				NdisMgr.MacAddressInfo[] infos = _app.NdisMgr.GetNearbyMACAddresses();
				if (infos != null)
				{
					Hashtable newMacInfos = new Hashtable();
					foreach (NdisMgr.MacAddressInfo info in infos)
					{
						// Addresses seen in this read take their fresh info; any address not in
						// the previous table marks a change.
						newMacInfos[info.Mac] = info;
						if (!_macInfos.ContainsKey(info.Mac))
						{
							changed = true;
							_logger.Debug("added mac " + info.Mac);
						}
					}

					DateTime now = DateTime.Now;
					foreach (string mac in _macInfos.Keys)
					{
						if (newMacInfos.ContainsKey(mac))
							continue;
						NdisMgr.MacAddressInfo info = (NdisMgr.MacAddressInfo)_macInfos[mac];
						// An address missing from this read is kept while its CreatedTime is under
						// MacExpirySecs old: with 300, one created 200 seconds ago stays, one
						// created 310 seconds ago is dropped and marks a change.
						if (now.Subtract(info.CreatedTime).TotalSeconds < MacExpirySecs)
							newMacInfos.Add(mac, _macInfos[mac]);
						else
						{
							changed = true;
							_logger.Debug("removed mac " + mac);
						}
					}
					_macInfos = newMacInfos;
				}
				// A query is sent even when nothing changed or the read returned null, just
				// without entries.
				SendMacIQ(changed);
			}
			else
			{
				_app.NdisMgr.StartScan();
			}
			// Reads and scans alternate, so with a 30-second interval each read sees a scan
			// started 30 seconds earlier and a report goes out every 60 seconds.
			_isScanningMacs = !_isScanningMacs;
		}

		/// <summary>
		/// The stream root's id attribute is the session id that Login hashes with the password.
		/// </summary>
		private void OnStreamBegin(XmlElement elem)
		{
			SetState(JabberState.Connected);
			Login(elem.GetAttribute("id"));
		}

		private void OnStreamEnd()
		{
		}

		private void OnIQ(IQ iq)
		{
			// During login only the reply carrying the login id is acted on; other IQs arriving
			// then, a directory reply included, are ignored.
			if (State == JabberState.LoggingIn)
			{
				if (JabberState.LoggingIn.ToString().Equals(iq.ID))
				{
					if (iq.Error == null)
					{
						// The bare presence makes the session available before the Nearby room is
						// joined.
						OutputData("<presence/>");
						SetState(JabberState.LoggedIn);
						EnterRoom();
					}
					else
					{
						// On a login error the parser is aborted and dropped, and EndElement sees
						// the null reader and returns at once.
						_reader.Abort();
						_reader = null;
					}
				}
			}
			else if ("Directory".Equals(iq.ID))
			{
				if (OnDirectoryIQ != null)
					OnDirectoryIQ(new DirectoryIQ(iq.Element));
			}
		}

		/// <summary>
		/// Callable from any thread: the text is appended under the lock and the output thread is
		/// woken; text queued while disconnected is discarded when the next connection clears the
		/// buffer.
		/// </summary>
		public void OutputData(string s)
		{
			lock (_outputBufferLock)
			{
				_logger.Debug("sent " + s);
				_outputBuffer.Append(s);
				Monitor.Pulse(_outputBufferLock);
			}
		}

		/// <summary>
		/// SetState here raises OnStateChanged on this background thread, and the blocking connect
		/// happens off the UI thread.
		/// </summary>
		private void ConnectThread()
		{
			try
			{
				SetState(JabberState.Connecting);
				_tcpClient = new TcpClient();
				_tcpClient.Connect(Server, ServerPort);
				// Drops anything queued for an earlier connection so the stream header is the
				// first data sent.
				_outputBuffer.Length = 0;
				OutputData("<stream:stream xmlns=\"jabber:client\" xmlns:stream=\"http://etherx.jabber.org/streams\" to=\"" + Server + "\">");
				// Note: no need to synchronize (lock) threads here, because connectionThread is still not started
				CreateIOThreads();
			}
			catch (Exception e)
			{
				_logger.Debug(new ExceptionInfo(e));
				if (_tcpClient != null)
				{
					try { _tcpClient.Close(); } catch {}
					_tcpClient = null;
				}
			}
			finally
			{
				// Only a failed connect (the catch cleared _tcpClient) is not connected.
				if (IsOpen && _tcpClient == null)
				{
					SetState(JabberState.NotConnected);
					EnableConnectTimer();
				}
				_connectThread = null;
			}
		}

		/// <summary>
		/// Parse runs on this thread for the life of the connection, calling the SAX handlers above
		/// as stanzas arrive.
		/// </summary>
		private void InputThread()
		{
			try
			{
				_reader = new ExpatReader();
				// With namespaces off, names stay as written, such as stream:stream, and xmlns is
				// kept as an ordinary attribute, which the Packet getters rely on.
				_reader.Namespaces = false;
				_reader.ContentHandler = this;
				_reader.Parse(new StreamInputSource(_tcpClient.GetStream()));
			}
			catch (Exception e)
			{
				if (IsOpen)
					_logger.Error(new ExceptionInfo(e));
			}
			finally
			{
				_reader = null;
				_inputDoc = null;
				_inputElem = null;
				// Cleared before DestroyIOThreads so that call, run on the UI thread while this
				// thread waits for it, does not try to join this thread.
				_inputThread = null;
				// Only an end while still open, not one caused by Close, tears down and schedules
				// a reconnect.
				if (IsOpen)
				{
					DestroyIOThreads();
					EnableConnectTimer();
				}
			}
		}

		/// <summary>
		/// Loops until aborted or a write fails, sending everything queued since the last write as
		/// one block.
		/// </summary>
		private void OutputThread()
		{
			try
			{
				while (true)
				{
					// The check and the wait are under the lock that OutputData appends under, so data
					// appended in between is not missed.
					lock (_outputBufferLock)
					{
						if (_outputBuffer.Length == 0)
						{
							try
							{
								Monitor.Wait(_outputBufferLock);
							}
							catch (ThreadInterruptedException)
							{
							}
						}
					}
					// The buffer is copied and emptied under the lock and written outside it, so
					// OutputData is not held up by a slow socket.
					byte[] bytes;
					lock (_outputBufferLock)
					{
						bytes = Encoding.UTF8.GetBytes(_outputBuffer.ToString());
						_outputBuffer.Length = 0;
					}
					_tcpClient.GetStream().Write(bytes, 0, bytes.Length);
				}
			}
			catch (Exception e)
			{
				if (IsOpen)
					_logger.Error(new ExceptionInfo(e));
			}
			finally
			{
				_outputThread = null;
			}
		}
	}
}
