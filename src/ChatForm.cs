/*
 * Shows one chat window with a single remote user and carries its messages either over a direct
 * TCP socket or through JabberMgr. On the socket path, InputThread reads bytes and hands them to
 * the main thread, where OnInputData buffers them, GetNextInputElement cuts complete XML elements,
 * and AppendInput renders them into the rich text box. Outgoing text is wrapped by OutputMessage,
 * appended by OutputData to a buffer shared under _outputBufferLock, and sent by OutputThread
 * after a pulse. An outgoing chat connects on a background thread and a timer polls it. An
 * incoming chat must receive a stream tag within five seconds. Input that arrives before Load is
 * queued and replayed.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using log4net;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

namespace Valsaza
{
	public class ChatForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Reason the chat ended, which picks the gray notice AppendChatClosed writes. None means
		/// no reason has been recorded yet, and InputThread reports OtherUserLeft only while it is
		/// still None.
		/// </summary>
		public enum ChatClosedStatus
		{
			None,
			ConnectFailed,
			ThisUserLeft,
			OtherUserLeft
		}

		/// <summary>
		/// NotConnected makes the first OutputData start a connection. Disconnected makes
		/// IsChatClosed true and makes the send paths show the closed notice instead of sending.
		/// </summary>
		private enum ConnectionStatus
		{
			NotConnected,
			Connecting,
			Connected,
			Disconnected
		}

		public delegate void FormClosedHandler(ChatForm chatForm);
		/// <summary>
		/// One static hook shared by every chat window, raised from OnClosing.
		/// </summary>
		public static FormClosedHandler OnFormClosed = null;

		public delegate void UserResolvedHandler(ChatForm chatForm);
		/// <summary>
		/// Raised when an incoming socket chat learns its sender from the stream tag.
		/// </summary>
		public static UserResolvedHandler OnUserResolved = null;

		private static readonly ILog _logger =
			LogManager.GetLogger(typeof(ChatForm));

		/// <summary>
		/// The typing indicator is removed if no further typing notice arrives within this many
		/// seconds.
		/// </summary>
		private static readonly int UserTypingIntervalSecs = 10;

		/// <summary>
		/// An incoming chat is disposed if its stream tag has not arrived within this many seconds.
		/// </summary>
		private static readonly int MaxChatteeInputWaitSecs = 5;
		/// <summary>
		/// An outgoing connect runs this long before the ChatConnectForm dialog is shown.
		/// </summary>
		private static readonly int MaxChatterConnectWaitSecs = 2;

		/// <summary>
		/// WM_VSCROLL sent with SB_BOTTOM as wParam scrolls the rich text box to its end.
		/// AppendText uses it.
		/// </summary>
		private static readonly int WM_VSCROLL = 0x0115;
		private static readonly int SB_BOTTOM = 7;
		
		[DllImport("user32.dll", CharSet=CharSet.Auto)]
		private static extern int SendMessage(
			IntPtr hWnd, // handle to destination window 
			int wMsg, // message
			IntPtr wParam, // first message parameter
			IntPtr lParam // second message parameter
			);

		[DllImport("user32.dll")]
		private static extern bool FlashWindow(
			IntPtr hwnd, // handle to window to be flashed
			bool bInvert // flash status
			);
		
		[DllImport("user32.dll")]
		static extern IntPtr GetForegroundWindow();
		
		private App                   _app          = null;
		private User                  _user         = null;

		/// <summary>
		/// Either handed in for an incoming chat or assigned by ConnectThread on its own thread. A
		/// null value after connecting means the connect failed.
		/// </summary>
		private Socket                _socket       = null;

		private ConnectionStatus      _connectionStatus     = 
			ConnectionStatus.NotConnected;
		private ChatClosedStatus      _chatClosedStatus     = 
			ChatClosedStatus.None;

		private bool                  _isFormLoaded         = false;
		private bool                  _isFormClosing        = false;

		private Font                  _msgFont              = null;
		private Font                  _promptFont           = null;
		private Font                  _spacerFont           = null;

		/// <summary>
		/// Number of characters the "..." indicator added, so UnappendTyping can select exactly
		/// that tail.
		/// </summary>
		private int                   _userTypingMsgLen     = 0;

		private EventHandler          _idleHandler          = null;

		private PresenceMgr.UserUpdatedHandler _userUpdatedHandler = null;

		private Bitmap                _userPicture          = null;

		private bool                  _isJabber             = false;

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.RichTextBox _chatRichTextBox;
		private System.Windows.Forms.TextBox _inputTextBox;
		private System.Windows.Forms.Panel _inputPanel;
		private System.Windows.Forms.PictureBox _userPictureBox;
		private System.Windows.Forms.Button _sendButton;
		private System.Windows.Forms.ToolBar _toolBar;
		private System.Windows.Forms.ImageList _toolBarImageList;
		private System.Windows.Forms.ToolBarButton _cutToolBarButton;
		private System.Windows.Forms.ToolBarButton _copyToolBarButton;
		private System.Windows.Forms.ToolBarButton _separatorToolBarButton;
		private System.Windows.Forms.ToolBarButton _pictureToolBarButton;
		private System.Windows.Forms.ToolBarButton _pasteToolBarButton;
		private System.Windows.Forms.Timer _userTypingTimer;
		private System.Windows.Forms.Timer _chatterConnectTimer;
		private System.Windows.Forms.Timer _chatteeConnectTimer;
		private System.Windows.Forms.Splitter _chatSplitter;

		private DateTime              _connectTimeoutTime     = DateTime.MinValue;
		private Thread                _connectThread        = null;
		private Thread                _inputThread          = null;
		private Thread                _outputThread         = null;

		/// <summary>
		/// Decoded text not yet parsed into elements. It is touched only on the main thread,
		/// because OnInputData marshals there first.
		/// </summary>
		private StringBuilder         _inputBuffer          = null;
		private object                _outputBufferLock     = 
			new object();
		/// <summary>
		/// Shared between the main thread, which appends, and OutputThread, which drains. Every
		/// access holds _outputBufferLock.
		/// </summary>
		private StringBuilder         _outputBuffer         = null;

		/// <summary>
		/// The first element received must be the stream start tag. Anything else ends the chat.
		/// </summary>
		private bool                  _hasReceivedSessionTag= false;
		/// <summary>
		/// Set once the stream start tag has been prefixed to outgoing data, so it is sent exactly
		/// once.
		/// </summary>
		private bool                  _hasSentSessionTag    = false;

		/// <summary>
		/// Messages held until OnLoad replays them. It is null afterwards.
		/// </summary>
		private IList                 _queuedInput          = null;
		private object                _queuedInputLock      = 
			new object();

		/// <summary>
		/// Both counts are reported to TrackChatEnded when the window closes.
		/// </summary>
		private int                   _nMsgsSent            = 0;
		private int                   _nMsgsReceived        = 0;
		
		/// <summary>
		/// Socket constructor. A non-null socket is an accepted incoming connection whose user may
		/// still be null until the stream tag names the sender. A null socket defers connecting
		/// until the first output.
		/// </summary>
		public ChatForm(App app, User user, Socket socket)
		{
			InitializeComponent();
			
			_app    = app;
			_user   = user;
			_socket = socket;

			if(_user != null)
			{
				_userPicture = _user.Picture;
			}
			
			_queuedInput  = new ArrayList();
			_inputBuffer  = new StringBuilder();
			_outputBuffer = new StringBuilder();

			this.Text = WindowTitle;

			_msgFont = new Font(_chatRichTextBox.Font.FontFamily, 
				                _chatRichTextBox.Font.Size);
			_promptFont = new Font(_chatRichTextBox.Font.FontFamily, 
				                   _chatRichTextBox.Font.Size + 1,
				                   FontStyle.Bold);
			_spacerFont = new Font(_chatRichTextBox.Font.FontFamily, 
				                   1);

			_userTypingTimer.Interval = UserTypingIntervalSecs * 1000;

			_chatClosedStatus = ChatClosedStatus.None;
			
			if(_socket == null)
			{
				_connectionStatus = ConnectionStatus.NotConnected;
			}
			else
			{
				// The timer is disabled in OnInputData once the stream tag arrives. Otherwise its
				// first tick disposes the form.
				_chatteeConnectTimer.Interval = MaxChatteeInputWaitSecs * 1000;
				_chatteeConnectTimer.Enabled = true;

				_connectionStatus = ConnectionStatus.Connected;

				// The I/O threads start before the form loads, so early messages land in
				// _queuedInput.
				CreateIOThreads();
			}
		}

		/// <summary>
		/// Jabber constructor. No socket is ever made, because input comes through OnJabberMessage
		/// and output goes through JabberMgr.
		/// </summary>
		public ChatForm(App app, User user)
		{
			InitializeComponent();
			
			_app    = app;
			_user   = user;
			_isJabber = true;

			if(_user != null)
			{
				_userPicture = _user.Picture;
			}
			
			_queuedInput  = new ArrayList();
			_inputBuffer  = new StringBuilder();
			_outputBuffer = new StringBuilder();

			this.Text = WindowTitle;

			_msgFont = new Font(_chatRichTextBox.Font.FontFamily, 
				                _chatRichTextBox.Font.Size);
			_promptFont = new Font(_chatRichTextBox.Font.FontFamily, 
				                   _chatRichTextBox.Font.Size + 1,
				                   FontStyle.Bold);
			_spacerFont = new Font(_chatRichTextBox.Font.FontFamily, 
				                   1);

			_userTypingTimer.Interval = UserTypingIntervalSecs * 1000;

			_chatClosedStatus = ChatClosedStatus.None;
			
			_connectionStatus = ConnectionStatus.NotConnected;
		}

		public void OnJabberMessage(JabberMgr.Message msg)
		{
			// Any message received marks the chat as connected, so Enter sends instead of showing
			// the closed notice.
			_connectionStatus = ConnectionStatus.Connected;
			
			AppendInput(msg);
		}

		public bool IsChatClosed
		{
			get { return _connectionStatus == ConnectionStatus.Disconnected; }
		}
		
		public User User
		{
			get { return _user; }
		}

		/// <summary>
		/// This object[] overload lets the call be wrapped in a MethodCallInvoker and re-run on the
		/// main thread.
		/// </summary>
		public void SetChatClosed(object[] args)
		{
			SetChatClosed((ChatClosedStatus)args[0]);
		}
		
		/// <summary>
		/// Ignored once the form is closing. Otherwise it runs on the main thread, records the
		/// reason, and closes the socket, which ends InputThread's blocking Receive. An incoming
		/// chat whose user was never resolved is disposed silently. Any other chat gets its typing
		/// indicator removed and the closing notice shown.
		/// </summary>
		public void SetChatClosed(ChatClosedStatus chatClosedStatus)
		{
			if(_isFormClosing)
			{
				return;
			}
			
			if(Thread.CurrentThread != _app.MainThread)
			{
				_app.MainForm.ControlInvoker.Invoke(
					new MethodCallInvoker(SetChatClosed),
					new object[] { chatClosedStatus });
				
				return;
			}
			
			_chatClosedStatus = chatClosedStatus;
			_connectionStatus = ConnectionStatus.Disconnected;

			if(_socket != null)
			{
				try
				{
					_socket.Close();
				}
				catch
				{
				}
			}
			
			if(_user == null)
			{
				Dispose();
				
				return;
			}

			if(_userTypingTimer.Enabled)
			{
				UnappendTyping();
				_userTypingTimer.Enabled = false;
			}

			AppendChatClosed();
		}

		/// <summary>
		/// Closing the socket breaks InputThread out of Receive. _isFormClosing is set first so the
		/// SetChatClosed that thread then calls returns at once. OutputThread is interrupted only
		/// while it waits on the monitor, and it then exits if nothing is left to send.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if(_socket != null)
			{
				_isFormClosing = true;
				
				try
				{
					_socket.Close();
				}
				catch
				{
				}
				
				_socket = null;
				_inputThread = null;

				if(_outputThread != null &&
				   (_outputThread.ThreadState & System.Threading.ThreadState.WaitSleepJoin) != 0)
				{
					_outputThread.Interrupt();
					_outputThread = null;
				}
			}

			// Removes the handlers OnLoad added to Application.Idle and PresenceMgr, so those
			// events stop calling into a disposed form.
			if(_idleHandler != null)
			{
				Application.Idle -= _idleHandler;
				_idleHandler = null;
			}
			
			if(_userUpdatedHandler != null)
			{
				_app.PresenceMgr.OnUserUpdated -= _userUpdatedHandler;
				_userUpdatedHandler = null;
			}
			
			if(disposing && components != null)
			{
				components.Dispose();
			}

			if(disposing)
			{
				_msgFont.Dispose();
				_promptFont.Dispose();
				_spacerFont.Dispose();
			}

			base.Dispose(disposing);
		}

		/// <summary>
		/// Label used for the remote side's messages: empty with no user, the full name when set,
		/// otherwise "Match".
		/// </summary>
		private string RemoteName
		{
			get 
			{
				if(_user == null) return "";
				if(_user.FullName.Length != 0) return _user.FullName;
				return "Match";
			}
		}

		/// <summary>
		/// Same fallback as RemoteName, except that a tag line is preferred over "Match" when there
		/// is no full name.
		/// </summary>
		private string WindowTitle
		{
			get
			{
				if(_user == null) return "Chat";
				if(_user.FullName.Length != 0) return "Chat with " + 
					_user.FullName;
				if(_user.TagLine.Length != 0) return _user.TagLine;
				return "Chat with Match";
			}
		}
		
		private void AppendInput(object[] args)
		{
			AppendInput((JabberMgr.Message)args[0]);
		}
		
		/// <summary>
		/// Runs on the main thread. Typing notices are checked first, then pictures, then chat
		/// text, and other message types are dropped.
		/// </summary>
		private void AppendInput(JabberMgr.Message msg)
		{
			if(Thread.CurrentThread != _app.MainThread)
			{
				_app.MainForm.ControlInvoker.Invoke(
					new MethodCallInvoker(AppendInput),
					new object[] { msg });
				
				return;
			}
			
			// Before Load the rich text box is not shown yet, so messages wait here for OnLoad.
			if(!_isFormLoaded)
			{
				lock(_queuedInputLock)
				{
					_queuedInput.Add(msg);
				}
				
				return;
			}
			
			if(msg.IsTyping || "typing".Equals(msg.Type))
			{
				AppendTyping();

				return;
			}

			// A picture comes either as raw bytes or as Base64 in the body. A bad Base64 string or
			// unreadable image data is ignored and the old picture is kept.
			if(msg.Picture != null || "picture".Equals(msg.Type))
			{
				byte[] picture = msg.Picture;
				
				if(picture == null)
				{
					try
					{
						picture = Convert.FromBase64String(msg.Body);
					}
					catch
					{
						// just ignore
					}
				}
				
				if(picture != null)
				{
					try
					{
						_userPicture = new Bitmap(new MemoryStream(picture));
						UpdateUserPictureBox();
					}
					catch
					{
						// just ignore
					}
				}
				
				return;
			}

			if(msg.Type.Equals("chat"))
			{
				// The indicator is removed first so "..." does not stay between real messages.
				if(_userTypingTimer.Enabled)
				{
					UnappendTyping();
				}
				
				AppendMsg(RemoteName, msg.Body);
				_nMsgsReceived++;
				
				// Flashes the caption only when another window has focus.
				if(GetForegroundWindow() != this.Handle) FlashWindow();
			}
			
			return;
		}

		/// <summary>
		/// Keeps the typing indicator as the last entry: it is removed, the own message is
		/// appended, then the indicator is re-added, which also restarts its timer.
		/// </summary>
		private void AppendOutput(string text)
		{
			bool userIsTyping = _userTypingTimer.Enabled;
			
			if(userIsTyping)
			{
				UnappendTyping();
			}

			AppendMsg("Me", text);
			
			if(userIsTyping)
			{
				AppendTyping();
			}

			_nMsgsSent++;
		}

		private void AppendChatClosed()
		{
			// None writes nothing.
			switch(_chatClosedStatus)
			{
				case ChatClosedStatus.ConnectFailed:
					AppendInfo("(" + 
						_app.ResourceMgr.GetString("ChatConnectFailedInfo") + 
						")");
					break;
				case ChatClosedStatus.ThisUserLeft:
					AppendInfo("(" + 
						_app.ResourceMgr.GetString("ChatThisUserLeftInfo") + 
						")");
					break;
				case ChatClosedStatus.OtherUserLeft:
					AppendInfo("(" + 
						_app.ResourceMgr.GetString("ChatOtherUserLeftInfo") + 
						")");
					break;
			}
		}

		/// <summary>
		/// Each part gets its font by selecting an empty range at the end before appending. The
		/// prompt is bold and one point larger than the body.
		/// </summary>
		private void AppendMsg(string from, string text)
		{
			AppendSpacer();
			
			_chatRichTextBox.Select(_chatRichTextBox.TextLength, 0);
			_chatRichTextBox.SelectionFont = _promptFont;
			AppendText(from + ": ");
			_chatRichTextBox.Select(_chatRichTextBox.TextLength, 0);
			_chatRichTextBox.SelectionFont = _msgFont;
			AppendText(text);
		}

		private void AppendInfo(string text)
		{
			AppendSpacer();
			
			Color oldColor = _chatRichTextBox.SelectionColor;
			
			_chatRichTextBox.Select(_chatRichTextBox.TextLength, 0);
			_chatRichTextBox.SelectionColor = Color.Gray;
			_chatRichTextBox.SelectionFont = _msgFont;
			AppendText(text);
			
			_chatRichTextBox.SelectionColor = oldColor;
		}
		
		/// <summary>
		/// Two newlines in a 1-point font make a small gap between entries. Nothing is added to an
		/// empty box, so the first entry starts at the top.
		/// </summary>
		private void AppendSpacer()
		{
			if(_chatRichTextBox.TextLength == 0) return;

			_chatRichTextBox.Select(_chatRichTextBox.TextLength, 0);
			_chatRichTextBox.SelectionFont = _spacerFont;
			AppendText(StringUtils.NewLine);
			_chatRichTextBox.Select(_chatRichTextBox.TextLength, 0);
			_chatRichTextBox.SelectionFont = _spacerFont;
			AppendText(StringUtils.NewLine);
		}

		private void AppendTyping()
		{
			// Toggling Enabled off and on restarts the countdown. "..." is appended only when no
			// indicator is showing yet.
			bool isTyping = _userTypingTimer.Enabled;
			
			_userTypingTimer.Enabled = false;
			_userTypingTimer.Enabled = true;

			if(!isTyping)
			{
				int nCharsBefore     = _chatRichTextBox.TextLength;
				
				AppendMsg(RemoteName, "...");
				// For example, if the box held 120 characters and the indicator brought it to 134,
				// 14 is stored.
				_userTypingMsgLen    = 
					_chatRichTextBox.TextLength - nCharsBefore;
			}
		}

		/// <summary>
		/// Replaces the last _userTypingMsgLen characters with one space. This relies on nothing
		/// being appended after the indicator, which AppendInput and AppendOutput keep by removing
		/// it first. If the box is shorter than that length, it only logs.
		/// </summary>
		private void UnappendTyping()
		{
			_userTypingTimer.Enabled = false;

			if(_chatRichTextBox.TextLength >= _userTypingMsgLen)
			{
				_chatRichTextBox.Select(
					_chatRichTextBox.TextLength - _userTypingMsgLen,
					_userTypingMsgLen);
				
				_chatRichTextBox.SelectedText = " ";
			}
			else
			{
				_logger.Debug("invalid selection: " +
					_chatRichTextBox.TextLength + " < " +
					_userTypingMsgLen);
			}
		}

		public void AppendText(string text)
		{
			bool               scroll = false;
			
			// Auto-scrolls only if the last character is within 1.5 client heights of the top,
			// measured before the append. With a height of 200, a last character at y 250 scrolls;
			// one at y 400, where the reader has scrolled up, does not.
			if(_chatRichTextBox.TextLength > 0)
			{
				if(_chatRichTextBox.GetPositionFromCharIndex(
					_chatRichTextBox.TextLength - 1).Y < 
					_chatRichTextBox.ClientSize.Height * 3 / 2)
				{
					scroll = true;
				}
			}

			if(text.Length != 0)
			{
				_chatRichTextBox.AppendText(text);
			}

			if(scroll)
			{
				SendMessage(_chatRichTextBox.Handle, WM_VSCROLL, (IntPtr)SB_BOTTOM, 
					IntPtr.Zero);   
			}
		}
		
		private void SendText(string text)
		{
			OutputMessage("chat", text);
		}

		private void SendPicture()
		{
			// Sends nothing when ReadFile returns null.
			byte[] picture = FileUtils.ReadFile(_app.DataMgr.PicturePath);
			
			if(picture != null)
			{
				OutputMessage("picture", Convert.ToBase64String(picture));
			}
		}
		
		private void SendIsTyping()
		{
			// Typing notices are not allowed to trigger a connect.
			if(_connectionStatus != ConnectionStatus.Connected)
			{
				return;
			}

			OutputMessage("typing", "");
		}
		
		private void OnInputData(object[] args)
		{
			OnInputData((byte[])args[0], (int)args[1]);
		}
		
		/// <summary>
		/// Runs on the main thread. It decodes the chunk as UTF-8 and adds it to _inputBuffer, then
		/// handles every complete element now present, so a message split across reads waits for
		/// its end.
		/// </summary>
		private void OnInputData(byte[] data, int nBytes)
		{
			if(Thread.CurrentThread != _app.MainThread)
			{
				_app.MainForm.ControlInvoker.Invoke(
					new MethodCallInvoker(OnInputData),
					new object[] { data, nBytes });

				return;
			}
			
			_inputBuffer.Append(Encoding.UTF8.GetString(data, 0, nBytes));
			
			XmlElement inputElement;

			while((inputElement = GetNextInputElement()) != null)
			{
				if(!_hasReceivedSessionTag)
				{
					if(inputElement.Name.Equals("stream:stream"))
					{
						_hasReceivedSessionTag = true;
						
						if(_chatteeConnectTimer.Enabled)
						{
							_chatteeConnectTimer.Enabled = false;
						}

						// An incoming socket chat learns its user here. The form is shown and
						// announced only once the sender is known.
						if(_user == null)
						{
							_user = _app.PresenceMgr.GetUserByID(
								int.Parse(inputElement.GetAttribute("from")));
							
							// An unknown ID ends the chat. Because _user is still null,
							// SetChatClosed disposes the form.
							if(_user == null)
							{
								SetChatClosed(ChatClosedStatus.OtherUserLeft);
								return;
							}

							_userPicture = _user.Picture;

							Show();
							Activate();

							_app.ChatMgr.ShowNotificationBalloon(_user);
							
							this.Text = WindowTitle;
							UpdateUserPictureBox();
							
							_app.TrackingMgr.TrackChatRequestReceived(_user);
							
							if(OnUserResolved != null)
							{
								OnUserResolved(this);
							}
							
							// The empty string makes OutputData send only this side's stream tag
							// in reply.
							OutputData("");
						}
					}
					else
					{
						SetChatClosed(ChatClosedStatus.OtherUserLeft);
					}
				}
				else if(inputElement.Name.Equals("message"))
				{
					AppendInput(new JabberMgr.Message(inputElement));
				}
			}
		}

		/// <summary>
		/// Returns null when the buffer is empty, when it starts with none of the three known
		/// prefixes, or when the element is still incomplete. In those cases the buffer is kept for
		/// the next read.
		/// </summary>
		private XmlElement GetNextInputElement()
		{
			if(_inputBuffer.Length == 0)
			{
				return null;
			}
			
			string data = _inputBuffer.ToString();

			int    i;
			string parsedData = null;

			if(data.StartsWith("<stream:stream"))
			{
				// parse the start stream element
				i = data.IndexOf(">");
				if(i != -1)
				{
					// A stream start tag is never closed inside the stream, so a closing tag is
					// added to make it loadable as a document.
					parsedData = data.Substring(0, i + 1) + 
						"</stream:stream>";
					_inputBuffer = new StringBuilder();
					
					if(i != data.Length -1)
					{
						_inputBuffer.Append(data.Substring(i + 1));
					}
				}
			}
			else if(data.StartsWith("</stream:stream>"))
			{
				// parse the end stream element
				parsedData = "<stream:stream></stream:stream>";
				_inputBuffer = new StringBuilder();
			}
			else if(data.StartsWith("<message"))
			{
				// parse the message element
				i = data.IndexOf("</message>");
				if(i != -1)
				{
					// 10 is the length of "</message>". From "<message ...>..</message><mes", the
					// first element is parsed and "<mes" stays in the buffer.
					parsedData = data.Substring(0, i + 10);
					_inputBuffer = new StringBuilder();

					if(i != data.Length -1)
					{
						_inputBuffer.Append(data.Substring(i + 10));
					}
				}
			}

			if(parsedData == null)
			{
				return null;
			}
			
			XmlDocument xmlDoc = new XmlDocument();
			// With no resolver, loading fetches no external entities or DTDs.
			xmlDoc.XmlResolver = null;
			xmlDoc.Load(new StringReader(parsedData));

			return xmlDoc.DocumentElement;
		}
		
		/// <summary>
		/// On the Jabber path, sending requires JabberMgr to have reached EnteredRoom, otherwise
		/// the chat closes as ConnectFailed. On the socket path, a message element is built with
		/// its body escaped by EscapeHtml.
		/// </summary>
		private void OutputMessage(string type, string body)
		{
			if(_isJabber)
			{
				if(_app.JabberMgr.State < JabberMgr.JabberState.EnteredRoom)
				{ 
					SetChatClosed(ChatClosedStatus.ConnectFailed);

					return;
				}

				_connectionStatus = ConnectionStatus.Connected;

				_app.JabberMgr.SendJabberMessage(_user.ID, type, body);
			}
			else
			{
				string outgoingData =
					"<message to=\"" + _user.ID +
					"\" type=\"" + type + "\">" +
					"<body>" + StringUtils.EscapeHtml(body) + 
					"</body></message>";
				
				OutputData(outgoingData);
			}
		}
		
		/// <summary>
		/// The first output of an outgoing chat starts the connect. Data queued meanwhile waits in
		/// the buffer until CreateIOThreads starts OutputThread. Pulse wakes OutputThread if it is
		/// waiting.
		/// </summary>
		private void OutputData(string s)
		{
			if(_connectionStatus == ConnectionStatus.NotConnected)
			{
				CreateSocket();
			}

			if(!_hasSentSessionTag)
			{
				s = JabberSessionTag + s;
				_hasSentSessionTag = true;
			}
			
			if(s.Length == 0)
			{
				return;
			}

			lock(_outputBufferLock)
			{
				_outputBuffer.Append(s);
				
				Monitor.Pulse(_outputBufferLock);
			}
		}
		
		private void CreateSocket()
		{
			if(_user.IPAddress == null)
			{
				_logger.Debug("failed to resolve IP address for user " + 
					_user.ID);
				
				SetChatClosed(ChatClosedStatus.ConnectFailed);
				return;
			}

			_connectionStatus = ConnectionStatus.Connecting;

			_connectThread = new Thread(new ThreadStart(ConnectThread));
			_connectThread.IsBackground = true;
			_connectThread.Start();

			_connectTimeoutTime = 
				DateTime.Now.AddMilliseconds(MaxChatterConnectWaitSecs * 1000);
			
			// The timer polls every 200 ms (2 × 100) and compares against the 2-second deadline
			// set above.
			_chatterConnectTimer.Interval = MaxChatterConnectWaitSecs * 100;
			_chatterConnectTimer.Enabled = true;
		}
		
		/// <summary>
		/// Background threads do not keep the process alive after the last window closes.
		/// </summary>
		private void CreateIOThreads()
		{
			_inputThread = new Thread(new ThreadStart(InputThread));
			_inputThread.IsBackground = true;
			
			_outputThread = new Thread(new ThreadStart(OutputThread));
			_outputThread.IsBackground = true;

			_inputThread.Start();
			_outputThread.Start();
		}
		
		/// <summary>
		/// Connects on its own thread so the UI stays responsive. On any failure the result is
		/// null, and a thread abort is not logged.
		/// </summary>
		private void ConnectThread()
		{
			_logger.Debug("connecting to " + _user.IPAddress);

			Socket result = null;
			
			try
			{
				result = new Socket(AddressFamily.InterNetwork,
				                    SocketType.Stream, 
				                    ProtocolType.Tcp);

				IPEndPoint endPoint = new IPEndPoint(_user.IPAddress, 
				                                     _user.Port);
				
				result.Connect(endPoint);
			}
			catch(Exception e)
			{
				if(!(e is ThreadAbortException))
				{
					_logger.Debug(new ExceptionInfo(e));
				}
				
				try
				{
					result.Close();
				}
				catch
				{
				}
				
				result = null;
			}

			_socket = result;
		}
		
		private void InputThread()
		{
			// A zero-byte read means the peer closed the connection. An exception also covers the
			// socket being closed locally by SetChatClosed or Dispose.
			byte[] buff = new Byte[1000];

			try
			{
				while(true)
				{
					int nBytes = _socket.Receive(buff);
					if(nBytes == 0) break;
					OnInputData(buff, nBytes);
				}
			}
			catch(Exception e)
			{
				_logger.Debug(new ExceptionInfo(e));
			}
			
			// A local close has already recorded its reason, so only an unexplained end is
			// reported as the other user leaving.
			if(_chatClosedStatus == ChatClosedStatus.None)
			{
				SetChatClosed(ChatClosedStatus.OtherUserLeft);
			}
		}

		private void OutputThread()
		{
			while(true)
			{
				// The check and the wait are under the lock that new output is added under, so
				// output added in between is not missed.
				lock(_outputBufferLock)
				{
					if(_outputBuffer.Length == 0)
					{
						try
						{
							Monitor.Wait(_outputBufferLock);
						}
						catch(ThreadInterruptedException)
						{
							if(_outputBuffer.Length == 0)
							{
								break;
							}
						}
					}
				}
				
				byte[] data;
				
				// The buffer is drained under the lock, but the send happens outside it, so the
				// main thread can keep appending during a slow send.
				lock(_outputBufferLock)
				{
					data = Encoding.UTF8.GetBytes(_outputBuffer.ToString());
					_outputBuffer.Length = 0;
				}
				
				try
				{
					_socket.Send(data);
				}
				catch(Exception e)
				{
					_logger.Debug(new ExceptionInfo(e));
					
					// A failed send ends the chat and the thread.
					SetChatClosed(ChatClosedStatus.OtherUserLeft);
					break;
				}
			}
		}

		/// <summary>
		/// Opening stream element addressed to the remote ID and naming this side's ID in from,
		/// which the receiver's OnInputData parses to identify the sender.
		/// </summary>
		private string JabberSessionTag
		{
			get
			{
				return  
					"<stream:stream xmlns=\"jabber:client\" " +
					"xmlns:stream=\"http://etherx.jabber.org/streams\" " + 
					"to=\"" + _user.ID + "\" from=\"" + _app.DataMgr.ValsazaID + 
					"\">";
			}
		}

		/// <summary>
		/// Shared by OnIdle and the click handler. Cut and paste need focus in the input box, while
		/// copy also works from the chat history.
		/// </summary>
		private bool IsToolBarButtonEnabled(ToolBarButton button)
		{
			if(button == _cutToolBarButton)
			{
				return ActiveControl == _inputTextBox && 
					_inputTextBox.SelectionLength != 0;
			}

			if(button == _copyToolBarButton)
			{
				return (ActiveControl == _inputTextBox && 
					_inputTextBox.SelectionLength != 0) || 
					(ActiveControl == _chatRichTextBox && 
					_chatRichTextBox.SelectionLength != 0);
			}
			
			if(button == _pasteToolBarButton)
			{
				// Clipboard access can throw ExternalException, for example when another process
				// holds the clipboard. The button is then disabled.
				try
				{
					return ActiveControl == _inputTextBox && 
					Clipboard.ContainsText();
				}
				catch(ExternalException)
				{
					return false;
				}
			}

			if(button == _pictureToolBarButton)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// The hand cursor marks the picture as clickable. A null picture leaves the box as it was.
		/// </summary>
		private void UpdateUserPictureBox()
		{
			if(_userPicture != null)
			{
				_userPictureBox.Image = _userPicture;
				_userPictureBox.Cursor = Cursors.Hand;
			}
		}

		private void OnUserUpdated(User user)
		{
			// Compared by reference, so only this chat's User object updates the title.
			if(user == _user)
			{
				this.Text = WindowTitle;
			}
		}

		private void FlashWindow()
		{
			FlashWindow(this.Handle, true);
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(ChatForm));
			this._inputTextBox = new System.Windows.Forms.TextBox();
			this._chatSplitter = new System.Windows.Forms.Splitter();
			this._chatRichTextBox = new System.Windows.Forms.RichTextBox();
			this._inputPanel = new System.Windows.Forms.Panel();
			this._sendButton = new System.Windows.Forms.Button();
			this._userPictureBox = new System.Windows.Forms.PictureBox();
			this._toolBar = new System.Windows.Forms.ToolBar();
			this._cutToolBarButton = new System.Windows.Forms.ToolBarButton();
			this._copyToolBarButton = new System.Windows.Forms.ToolBarButton();
			this._pasteToolBarButton = new System.Windows.Forms.ToolBarButton();
			this._separatorToolBarButton = new System.Windows.Forms.ToolBarButton();
			this._pictureToolBarButton = new System.Windows.Forms.ToolBarButton();
			this._toolBarImageList = new System.Windows.Forms.ImageList(this.components);
			this._userTypingTimer = new System.Windows.Forms.Timer(this.components);
			this._chatterConnectTimer = new System.Windows.Forms.Timer(this.components);
			this._chatteeConnectTimer = new System.Windows.Forms.Timer(this.components);
			this._inputPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// _inputTextBox
			// 
			this._inputTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this._inputTextBox.Location = new System.Drawing.Point(42, 4);
			this._inputTextBox.Multiline = true;
			this._inputTextBox.Name = "_inputTextBox";
			this._inputTextBox.Size = new System.Drawing.Size(194, 34);
			this._inputTextBox.TabIndex = 1;
			this._inputTextBox.Text = "";
			this._inputTextBox.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.OnKeyPress);
			// 
			// _chatSplitter
			// 
			this._chatSplitter.Dock = System.Windows.Forms.DockStyle.Bottom;
			this._chatSplitter.Location = new System.Drawing.Point(0, 222);
			this._chatSplitter.Name = "_chatSplitter";
			this._chatSplitter.Size = new System.Drawing.Size(292, 3);
			this._chatSplitter.TabIndex = 2;
			this._chatSplitter.TabStop = false;
			// 
			// _chatRichTextBox
			// 
			this._chatRichTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
			this._chatRichTextBox.Location = new System.Drawing.Point(0, 28);
			this._chatRichTextBox.Name = "_chatRichTextBox";
			this._chatRichTextBox.ReadOnly = true;
			this._chatRichTextBox.Size = new System.Drawing.Size(292, 194);
			this._chatRichTextBox.TabIndex = 3;
			this._chatRichTextBox.Text = "";
			this._chatRichTextBox.LinkClicked += new System.Windows.Forms.LinkClickedEventHandler(this.OnChatRichTextBoxLinkClicked);
			// 
			// _inputPanel
			// 
			this._inputPanel.Controls.Add(this._sendButton);
			this._inputPanel.Controls.Add(this._userPictureBox);
			this._inputPanel.Controls.Add(this._inputTextBox);
			this._inputPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
			this._inputPanel.Location = new System.Drawing.Point(0, 225);
			this._inputPanel.Name = "_inputPanel";
			this._inputPanel.Size = new System.Drawing.Size(292, 42);
			this._inputPanel.TabIndex = 4;
			// 
			// _sendButton
			// 
			this._sendButton.Anchor = System.Windows.Forms.AnchorStyles.Right;
			this._sendButton.Location = new System.Drawing.Point(240, 10);
			this._sendButton.Name = "_sendButton";
			this._sendButton.Size = new System.Drawing.Size(48, 23);
			this._sendButton.TabIndex = 3;
			this._sendButton.Text = "Send";
			this._sendButton.Click += new System.EventHandler(this.OnSendButtonClick);
			// 
			// _userPictureBox
			// 
			this._userPictureBox.Anchor = System.Windows.Forms.AnchorStyles.Left;
			this._userPictureBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this._userPictureBox.Location = new System.Drawing.Point(4, 4);
			this._userPictureBox.Name = "_userPictureBox";
			this._userPictureBox.Size = new System.Drawing.Size(34, 34);
			this._userPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
			this._userPictureBox.TabIndex = 2;
			this._userPictureBox.TabStop = false;
			this._userPictureBox.Click += new System.EventHandler(this.OnUserPictureBoxClick);
			// 
			// _toolBar
			// 
			this._toolBar.Appearance = System.Windows.Forms.ToolBarAppearance.Flat;
			this._toolBar.Buttons.AddRange(new System.Windows.Forms.ToolBarButton[] {
																						this._cutToolBarButton,
																						this._copyToolBarButton,
																						this._pasteToolBarButton,
																						this._separatorToolBarButton,
																						this._pictureToolBarButton});
			this._toolBar.DropDownArrows = true;
			this._toolBar.ImageList = this._toolBarImageList;
			this._toolBar.Location = new System.Drawing.Point(0, 0);
			this._toolBar.Name = "_toolBar";
			this._toolBar.ShowToolTips = true;
			this._toolBar.Size = new System.Drawing.Size(292, 28);
			this._toolBar.TabIndex = 5;
			this._toolBar.ButtonClick += new System.Windows.Forms.ToolBarButtonClickEventHandler(this.OnToolBarButtonClick);
			// 
			// _cutToolBarButton
			// 
			this._cutToolBarButton.ImageIndex = 0;
			this._cutToolBarButton.ToolTipText = "Cut";
			// 
			// _copyToolBarButton
			// 
			this._copyToolBarButton.ImageIndex = 1;
			this._copyToolBarButton.ToolTipText = "Copy";
			// 
			// _pasteToolBarButton
			// 
			this._pasteToolBarButton.ImageIndex = 2;
			this._pasteToolBarButton.ToolTipText = "Paste";
			// 
			// _separatorToolBarButton
			// 
			this._separatorToolBarButton.Style = System.Windows.Forms.ToolBarButtonStyle.Separator;
			// 
			// _pictureToolBarButton
			// 
			this._pictureToolBarButton.ImageIndex = 3;
			this._pictureToolBarButton.ToolTipText = "Send picture";
			// 
			// _toolBarImageList
			// 
			this._toolBarImageList.ColorDepth = System.Windows.Forms.ColorDepth.Depth24Bit;
			this._toolBarImageList.ImageSize = new System.Drawing.Size(16, 16);
			this._toolBarImageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("_toolBarImageList.ImageStream")));
			this._toolBarImageList.TransparentColor = System.Drawing.Color.White;
			// 
			// _userTypingTimer
			// 
			this._userTypingTimer.Tick += new System.EventHandler(this.OnUserTypingTimerTick);
			// 
			// _chatterConnectTimer
			// 
			this._chatterConnectTimer.Interval = 1000;
			this._chatterConnectTimer.Tick += new System.EventHandler(this.OnChatterConnectTimerTick);
			// 
			// _chatteeConnectTimer
			// 
			this._chatteeConnectTimer.Interval = 1000;
			this._chatteeConnectTimer.Tick += new System.EventHandler(this.OnChatteeConnectTimerTick);
			// 
			// ChatForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 14);
			this.ClientSize = new System.Drawing.Size(292, 267);
			this.Controls.Add(this._chatRichTextBox);
			this.Controls.Add(this._toolBar);
			this.Controls.Add(this._chatSplitter);
			this.Controls.Add(this._inputPanel);
			this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "ChatForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Chat";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.OnClosing);
			this.Load += new System.EventHandler(this.OnLoad);
			this.Activated += new System.EventHandler(this.OnActivated);
			this._inputPanel.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		private void OnActivated(object sender, System.EventArgs e)
		{
			// Keeps the main window's selection in step with the focused chat.
			_app.MainForm.SelectedUser = _user;
			_inputTextBox.Focus();
		}

		private void OnChatRichTextBoxLinkClicked(object sender, LinkClickedEventArgs e)
		{
			Uri uri;

			// Only absolute http, https and mailto links are opened. Failures to launch are
			// ignored.
			if(!Uri.TryCreate(e.LinkText, UriKind.Absolute, out uri) ||
			   !(uri.Scheme == Uri.UriSchemeHttp ||
			     uri.Scheme == Uri.UriSchemeHttps ||
			     uri.Scheme == Uri.UriSchemeMailto))
			{
				return;
			}

			try
			{
				Process.Start(uri.AbsoluteUri);
			}
			catch
			{
				// just ignore
			}
		}

		private void OnClosing(object sender, CancelEventArgs e)
		{
			// Set first so SetChatClosed calls from the I/O threads during teardown do nothing.
			_isFormClosing = true;
			
			if(OnFormClosed != null)
			{
				OnFormClosed(this);
			}
			
			if(_user != null)
			{
				_app.TrackingMgr.TrackChatEnded(_user, 
					_nMsgsSent, _nMsgsReceived);
			}
		}

		/// <summary>
		/// Fires after five seconds unless OnInputData disabled the timer. The Enabled check drops
		/// a tick that was already queued when it was disabled.
		/// </summary>
		private void OnChatteeConnectTimerTick(object sender, EventArgs e)
		{
			if(!_chatteeConnectTimer.Enabled)
			{
				return;
			}
			
			_chatteeConnectTimer.Enabled = false;

			Dispose();
		}
		
		/// <summary>
		/// Returns early until the deadline passes or ConnectThread ends. A connect still running
		/// then gets the ChatConnectForm dialog, where Cancel closes the window. A socket starts
		/// the I/O threads; no socket shows the failure notice.
		/// </summary>
		private void OnChatterConnectTimerTick(object sender, EventArgs e)
		{
			if(!_chatterConnectTimer.Enabled)
			{
				return;
			}
			
			if(DateTime.Now < _connectTimeoutTime && _connectThread.IsAlive)
			{
				return;
			}
			
			// Disabled before the modal dialog so ticks during its message loop return early.
			_chatterConnectTimer.Enabled = false;

			bool isClosed = false;
			
			if(_connectThread.IsAlive)
			{
				ChatConnectForm cf = new ChatConnectForm(_connectThread);
				if(cf.ShowDialog(this) == DialogResult.Cancel)
				{
					isClosed = true;
				}
				cf.Dispose();
			}
			
			if(_socket != null)
			{
				_connectionStatus = ConnectionStatus.Connected;
				
				CreateIOThreads();
				
				_app.TrackingMgr.TrackChatRequestSent(_user);
			}
			else if(isClosed)
			{
				Close();
			}
			else
			{
				SetChatClosed(ChatClosedStatus.ConnectFailed);
			}
		}
		
		private void OnIdle(object sender, EventArgs e)
		{
			// Recomputed on every idle pass, so the buttons follow focus and selection changes.
			foreach(ToolBarButton button in _toolBar.Buttons)
			{
				button.Enabled = IsToolBarButtonEnabled(button);
			}
		}

		private void OnKeyPress(object sender, 
			System.Windows.Forms.KeyPressEventArgs e)
		{
			// Any key other than CR or LF sends a typing notice. Enter shows the text locally,
			// then either sends it or repeats the closed notice, and marks the key handled so no
			// newline is inserted.
			if("\r\n".IndexOf(e.KeyChar, 0) == -1)
			{
				if(_connectionStatus == ConnectionStatus.Connected)
				{
					SendIsTyping();
				}
				
				e.Handled = false;
			}
			else
			{
				AppendOutput(_inputTextBox.Text);
				
				if(_connectionStatus != ConnectionStatus.Disconnected)
				{
					SendText(_inputTextBox.Text);
				}
				else
				{
					AppendChatClosed();
				}
				
				_inputTextBox.Text = "";
				
				e.Handled = true;
			}
		}

		private void OnLoad(object sender, System.EventArgs e)
		{
			UpdateUserPictureBox();

			// Set first, so that AppendInput shows the queued messages instead of queuing them again.
			_isFormLoaded = true;

			// _queuedInput is non-null on a first load, so the stored messages are replayed into
			// the box in the order they were queued.
			if(_queuedInput != null)
			{
				lock(_queuedInputLock)
				{
					foreach(JabberMgr.Message msg in _queuedInput)
					{
						AppendInput(msg);
					}
				
					_queuedInput = null;
				}
			}

			_idleHandler = new EventHandler(OnIdle);
			Application.Idle += _idleHandler;
			
			// Both handlers are removed again in Dispose.
			_userUpdatedHandler = new PresenceMgr.UserUpdatedHandler(
				OnUserUpdated);
			_app.PresenceMgr.OnUserUpdated += _userUpdatedHandler;
		}

		private void OnSendButtonClick(object sender, System.EventArgs e)
		{
			// Same flow as Enter in OnKeyPress, and focus returns to the input box.
			AppendOutput(_inputTextBox.Text);
			
			if(_connectionStatus != ConnectionStatus.Disconnected)
			{
				SendText(_inputTextBox.Text);
			}
			else
			{
				AppendChatClosed();
			}

			_inputTextBox.Text = "";
			_inputTextBox.Focus();
		}
		
		private void OnToolBarButtonClick(object sender, 
			ToolBarButtonClickEventArgs e)
		{
			// Rechecked here because the enabled state set at idle may be stale.
			if(!IsToolBarButtonEnabled(e.Button))
			{
				return;
			}
			
			if(e.Button == _cutToolBarButton)
			{
				_inputTextBox.Cut();
			}
			else if(e.Button == _copyToolBarButton)
			{
				if(ActiveControl == _inputTextBox)
				{
					_inputTextBox.Copy();
				}
				else if(ActiveControl == _chatRichTextBox)
				{
					_chatRichTextBox.Copy();
				}
			}
			else if(e.Button == _pasteToolBarButton)
			{
				_inputTextBox.Paste();
			}
			else if(e.Button == _pictureToolBarButton)
			{
				// Sends only when this user has a picture set and confirms it. Otherwise an
				// explanatory message box is shown.
				if(_app.DataMgr.Picture != null)
				{
					ConfirmPictureForm confirmPictureForm = new ConfirmPictureForm(_app);

					if(confirmPictureForm.ShowDialog(this) == DialogResult.OK)
					{
						SendPicture();
					}
					confirmPictureForm.Dispose();
				}
				else
				{
					MessageBox.Show(this, 
						_app.ResourceMgr.GetString("PictureInfo"), App.Name, 
						MessageBoxButtons.OK, MessageBoxIcon.Information);
				}
			}
		}

		private void OnUserPictureBoxClick(object sender, System.EventArgs e)
		{
			if(_userPicture != null)
			{
				// The popup is centered on the thumbnail's screen position.
				Point location = _userPictureBox.Parent.PointToScreen(
					_userPictureBox.Location);
				location.Offset(_userPictureBox.Width / 2, 
					_userPictureBox.Height / 2);
				
				UserPictureForm upf = new UserPictureForm(_user, _userPicture);
				
				upf.Location = new Point(location.X - upf.Width / 2,
					location.Y - upf.Height / 2);
				
				upf.ShowDialog(this);
				upf.Dispose();
			}
		}

		private void OnUserTypingTimerTick(object sender, System.EventArgs e)
		{
			if(!_userTypingTimer.Enabled)
			{
				return;
			}

			// Reached about ten seconds after the last typing notice, since each notice restarts
			// the timer.
			UnappendTyping();
		}
	}
}
