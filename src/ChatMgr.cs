/*
 * Runs the chat side of the app: a TCP listener on a background thread takes incoming connections,
 * Jabber messages arrive through JabberMgr, and both end up as ChatForm windows tracked in _chats
 * by User. StartChat and OnJabberMessage re-post themselves through MainForm.ControlInvoker when
 * called off the main thread, so the form creation they do always happens on the main thread. Open
 * must come before Close. Open subscribes to the static ChatForm events and JabberMgr.OnMessage.
 * Close removes those same delegate instances, stops the listener, and then closes, marks or keeps
 * the forms according to the close status.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

using log4net;

namespace Valsaza
{
	public class ChatMgr
	{
		private static readonly ILog	_logger = LogManager.GetLogger(typeof(ChatMgr));
		/// <summary>
		/// Backlog passed to Listen, the length of the queue of pending connections waiting for
		/// Accept.
		/// </summary>
		private static readonly int		MaxQueuedConnections = 5;
		private static readonly int		DefaultServicePort = 7637;
		/// <summary>
		/// Together with DefaultServicePort, this makes CreateListenerSocket try ports 7637 through
		/// 7736.
		/// </summary>
		private static readonly int		MaxCreateServicePortAttempts = 100;

		private App						_app;
		
		private Socket					_socket;
		private Thread					_listenerThread;

		// <User, ChatForm>
		private Hashtable				_chats = new Hashtable();

		private bool					_isOpen;
		/// <summary>
		/// Handlers are kept in fields so Close can unsubscribe the exact delegates Open added; the
		/// ChatForm events are static, so a missed removal would keep this manager attached.
		/// </summary>
		private ChatForm.FormClosedHandler		_onChatFormClosed;
		private ChatForm.UserResolvedHandler	_onChatUserResolved;
		private JabberMgr.MessageHandler		_onJabberMessage;

		public ChatMgr(App app)
		{
			_app = app;
		}

		public void Open()
		{
			if (IsOpen) return;

			// When no port can be bound, no listener thread starts and ServicePort reports -1. The
			// event subscriptions below still happen, and the manager still counts as open.
			if ((_socket = CreateListenerSocket()) != null) {
				_listenerThread = new Thread(new ThreadStart(ListenerThread));
				_listenerThread.IsBackground = true;
				_listenerThread.Start();
			}

			_onChatFormClosed = new ChatForm.FormClosedHandler(OnChatFormClosed);
			ChatForm.OnFormClosed += _onChatFormClosed;

			_onChatUserResolved = new ChatForm.UserResolvedHandler(OnChatUserResolved);
			ChatForm.OnUserResolved += _onChatUserResolved;

			_onJabberMessage = new JabberMgr.MessageHandler(OnJabberMessage);
			_app.JabberMgr.OnMessage += _onJabberMessage;

			_isOpen = true;
		}

		public void Close(App.CloseStatus closeStatus)
		{
			if (!IsOpen) return;
			_isOpen = false;

			Thread listenerThread = _listenerThread;
            if (listenerThread != null) {
            	try {
					// Closing the socket makes the blocked Accept in ListenerThread throw, which
					// is how the listener loop ends.
					_socket.Close();
            	}
            	catch {
            	}
				// The listener may be waiting for this thread to start a chat, so this thread's
				// messages run while it ends.
				while (!listenerThread.Join(50)) {
					Application.DoEvents();
				}
            }

			ChatForm.OnFormClosed -= _onChatFormClosed;
			ChatForm.OnUserResolved -= _onChatUserResolved;
			_onChatFormClosed = null;
			_onChatUserResolved = null;

			_app.JabberMgr.OnMessage -= _onJabberMessage;
			_onJabberMessage = null;
			
			// Account and Exit close every form; Suspend leaves the windows up but marks each
			// still-active chat as left by this user.
			if (closeStatus == App.CloseStatus.Account || closeStatus == App.CloseStatus.Exit) {
				CloseAllChatForms();
			}
			else if (closeStatus == App.CloseStatus.Suspend) {
				foreach (ChatForm chatForm in ActiveChats) {
					chatForm.SetChatClosed(ChatForm.ChatClosedStatus.ThisUserLeft);
				}
			}
			else {
				// Do nothing for this status; it may just be a period of inactivity
			}

			// Cleared for every status, so forms left open are no longer tracked, and a later
			// message from the same user would get a new form from OnJabberMessage.
			_chats.Clear();
		}

		public bool IsOpen {
			get { return _isOpen; }
		}

		public int ServicePort {
			// Copies _socket to a local first because ListenerThread sets the field to null in its
			// finally block on another thread.
			get { Socket socket = _socket; return (socket != null) ? ((IPEndPoint)socket.LocalEndPoint).Port : -1; }
		}
		public IList ActiveChats {
			get {
				// Returns a new list, so callers can close forms while looping over it.
				IList activeChats = new ArrayList();
				foreach (ChatForm chatForm in _chats.Values) {
					if (!chatForm.IsChatClosed) activeChats.Add(chatForm);
				}
				return activeChats;
			}
		}
		public void CloseAllChatForms()
		{
			// Snapshot of the values, so entries removed from _chats while forms close (as
			// OnChatFormClosed does) don't break the loop.
			IList chatForms = new ArrayList(_chats.Values);
			foreach (ChatForm chatForm in chatForms) {
				chatForm.Close();
			}
			_chats.Clear();
		}
		private void StartChat(object[] args)
		{
			StartChat((User)args[0], (Socket)args[1]);
		}
		public void StartChat(User user, Socket socket)
		{
			// Also reached from the listener thread. The call is re-posted through ControlInvoker,
			// which uses Control.Invoke and so blocks the caller until the chat has started.
			if (Thread.CurrentThread != _app.MainThread) {
				_app.MainForm.ControlInvoker.Invoke(new MethodCallInvoker(StartChat), new object[] { user, socket });
				return;
			}

			// A null user is an incoming connection whose peer isn't known yet. Its form isn't
			// stored here; OnChatUserResolved records it once the user is known.
			if (user == null) {
				new ChatForm(_app, null, socket);
				return;
			}

			ChatForm chatForm = (ChatForm)_chats[user];
			// An open chat with this user is just brought to the front; a closed one is closed and
			// replaced by a fresh form.
			if (chatForm != null) {
				if (!chatForm.IsChatClosed) {
		    		chatForm.Activate();
		    		return; 
				}
				chatForm.Close();
			}

			_app.PresenceMgr.ResolveIPAddressForUser(user);

			// A user with resolved interfaces gets the form built with the socket; otherwise the
			// form is made from the user alone.
			if (user.InterfaceIndexes.Count != 0) {
	   			chatForm = new ChatForm(_app, user, socket);
			}
			else {
				chatForm = new ChatForm(_app, user);
	    	}

	    	_chats.Add(user, chatForm);
	    	chatForm.Show();
	    	chatForm.Activate();
		}
		public void ShowNotificationBalloon(User user)
		{
			string strBalloon = "New chat request";
			if (!StringUtils.IsNullOrEmpty(user.FullName)) {
				strBalloon += " from " + user.FullName;
			}
			
			_app.MainForm.ShowNotificationBalloon(App.Name, strBalloon);
		}
		private void OnChatFormClosed(ChatForm chatForm)
		{
			// Linear search by value; the break matters because removing from a Hashtable
			// invalidates the enumerator over its Keys.
			foreach (User user in _chats.Keys) {
				if (_chats[user] == chatForm) {
					_chats.Remove(user);
					break;
				}
			}
		}
		private void OnChatUserResolved(ChatForm chatForm)
		{
			// The indexer replaces any form already recorded for this user instead of throwing as
			// Add would.
			_chats[chatForm.User] = chatForm;
		}
		private Socket CreateListenerSocket()
		{
			Socket socket = null;
			// Tries ports from 7637 upward. A failed bind or listen is logged as a warning and the
			// next port is tried; null is returned when all 100 attempts fail.
			for (int port = 0; port < MaxCreateServicePortAttempts; port++) {
				try {
					socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
					socket.Bind(new IPEndPoint(IPAddress.Any, DefaultServicePort + port));
					socket.Listen(MaxQueuedConnections);
				}
				catch (Exception e) {
					_logger.Warn(new ExceptionInfo(e));
					try {
						socket.Close();
					}
					catch {
					}
					socket = null;
					continue;
				}

				break;
			}

			return socket;
		}
		/// <summary>
		/// This object-array overload matches MethodCallInvoker, so the message can be re-posted to
		/// the main thread.
		/// </summary>
		private void OnJabberMessage(object[] args)
		{
			OnJabberMessage((JabberMgr.Message)args[0]);
		}
		private void OnJabberMessage(JabberMgr.Message msg)
		{
			if (Thread.CurrentThread != _app.MainThread) {
				_app.MainForm.ControlInvoker.Invoke(new MethodCallInvoker(OnJabberMessage), new object[] { msg });
				return;
			}

			// Messages are ignored unless JabberMgr is in the EnteredRoom state.
			if (_app.JabberMgr.State != JabberMgr.JabberState.EnteredRoom) return;

			User user = _app.PresenceMgr.GetUserByID(msg.FromValsazaID);
			if (user != null) {
				ChatForm chatForm = (ChatForm)_chats[user];
				if (chatForm == null) {
					// A typing notice alone opens no window; any other message from a user without
					// a form opens one and shows a notification balloon.
					if (msg.IsTyping) return;

					chatForm = new ChatForm(_app, user);
					_chats.Add(user, chatForm);
					chatForm.Show();
					ShowNotificationBalloon(user);
				}

				chatForm.OnJabberMessage(msg);
				return;
			}

			// Record from chat room was removed -- see if we have an open ChatForm
			// and set it to 'Closed'

			foreach (User cfUser in _chats.Keys) {
		    	// Matched by ID because PresenceMgr no longer finds the user; only the first
		    	// matching form is marked closed.
		    	if (cfUser.ID == msg.FromValsazaID) {
		    		((ChatForm)_chats[cfUser]).SetChatClosed(ChatForm.ChatClosedStatus.OtherUserLeft);
		    		break;
		    	}
		    }
		}
		private void ListenerThread()
		{
			try {
				for (;;) {
					// Each accepted connection starts a chat with no user; the loop runs until
					// Accept throws.
					StartChat(null, _socket.Accept());
				}
			}
            catch (Exception e) {
            	// No need to log messages that occurred because we closed the socket
            	if (!(e is SocketException)) {
					_logger.Error(new ExceptionInfo(e));
            	}
            }
            finally {
            	try {
            		if (_socket != null) {
	                	_socket.Close();
            		}
            	}
            	catch {
            	}

            	// Clearing these fields makes ServicePort report -1; Close keeps its own reference
            	// to the thread for the Join.
            	_socket = null;
            	_listenerThread = null;
            }
		}
	}
}
