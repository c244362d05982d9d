using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Org.System.Xml.Sax;
using Xunit;

namespace Valsaza.Tests
{
	/// <summary>
	/// Presence server use through JabberMgr, PresenceMgr and ChatMgr as App joins them,
	/// against ejabberd started by the fixture.
	/// </summary>
	[Collection("Servers")]
	public class JabberTests : IDisposable
	{
		private readonly List<App> _apps = new List<App>();

		public void Dispose()
		{
			_apps.Reverse();
			foreach (App app in _apps)
			{
				Close(app);
				app.DataMgr.Close();
				app.MainForm.Dispose();
			}
			// Set by -disablebonjourbrowser for the Jabber path alone.
			PresenceMgr.IsBonjourBrowserDisabled = false;
		}

		/// <summary>
		/// Closes as App.Close does, once the main thread has run what the reader thread handed it
		/// (JabberMgr.Close waits for that thread).
		/// </summary>
		private static void Close(App app)
		{
			TestApp.WaitFor(() => false, 300);
			app.JabberMgr.Close();
			app.PresenceMgr.Close(App.CloseStatus.Exit);
			app.ChatMgr.Close(App.CloseStatus.Exit);
		}

		/// <summary>An App with the account's data synced from the stand-in and opened.</summary>
		private App Synced(string username)
		{
			App app = TestApp.Create(TestApp.NewUserDir(), "-disablebonjourbrowser", "-jabberconnect", "1");
			_apps.Add(app);
			TestApp.SetAccount(app, username, username + "pw");
			SyncMgr.SyncState result = SyncMgr.SyncState.SyncInProgress;
			SyncMgr.ProgressHandler handler = delegate(SyncMgr.SyncType type, SyncMgr.SyncState state, string status)
			{
				result = state;
			};
			SyncMgr.OnProgress += handler;
			app.SyncMgr.Open();
			app.SyncMgr.Sync(SyncMgr.SyncType.Data);
			TestApp.WaitFor(() => result != SyncMgr.SyncState.SyncInProgress, 30000);
			SyncMgr.OnProgress -= handler;
			app.SyncMgr.Close();
			Assert.Equal(SyncMgr.SyncState.SyncSucceeded, result);
			app.SyncMgr.InstallNewDataFolder();
			app.DataMgr.Open();
			// MainForm, not shown here, handles user updates once it is loaded.
			app.PresenceMgr.OnUserUpdated += delegate(User user) {};
			return app;
		}

		/// <summary>
		/// Opens the managers as App.Open does, connects without the first timer wait and waits
		/// until every handler has seen the room entered.
		/// </summary>
		private static App InRoom(App app)
		{
			app.ChatMgr.Open();
			app.PresenceMgr.Open();
			app.JabberMgr.Open();
			TestApp.Call(app.JabberMgr, "OnConnectTimer", null, EventArgs.Empty);
			bool entered = false;
			app.JabberMgr.OnStateChanged += delegate(JabberMgr.JabberState oldState, JabberMgr.JabberState newState)
			{
				entered |= newState == JabberMgr.JabberState.EnteredRoom;
			};
			Assert.True(TestApp.WaitFor(() => entered, 15000));
			return app;
		}

		[Fact]
		public void LoginEntersTheNearbyRoomThroughEveryState()
		{
			App alice = Synced("alice");
			List<JabberMgr.JabberState> states = new List<JabberMgr.JabberState>();
			alice.JabberMgr.OnStateChanged += delegate(JabberMgr.JabberState oldState, JabberMgr.JabberState newState)
			{
				lock (states)
				{
					states.Add(newState);
				}
			};
			InRoom(alice);
			Assert.Equal("Connecting Connected LoggingIn LoggedIn EnteringRoom EnteredRoom", string.Join(" ", states));
		}

		[Fact]
		public void SecondClientsPresenceBecomesAUserAndLeaves()
		{
			App alice = InRoom(Synced("alice"));
			App bob = Synced("bob");
			bob.PresenceMgr.TagLine = "Hiking on Sunday";
			InRoom(bob);

			Assert.True(TestApp.WaitFor(() => alice.PresenceMgr.GetUserByID(102) != null, 10000));
			User user = alice.PresenceMgr.GetUserByID(102);
			Assert.True(user.HasJabberPresence);
			Assert.Equal("bob", user.FullName);
			Assert.Equal("Hiking on Sunday", user.TagLine);

			bob.PresenceMgr.Availability = 5;
			Assert.True(TestApp.WaitFor(() => alice.PresenceMgr.GetUserByID(102).Availability == 5, 10000));

			Close(bob);
			Assert.True(TestApp.WaitFor(() => alice.PresenceMgr.GetUserByID(102) == null, 10000));
		}

		[Fact]
		public void RoomMessageReachesChatMgr()
		{
			App alice = InRoom(Synced("alice"));
			App bob = InRoom(Synced("bob"));
			Assert.True(TestApp.WaitFor(() => alice.PresenceMgr.GetUserByID(102) != null, 10000));

			bob.JabberMgr.SendJabberMessage(101, "chat", "Hello Alice");
			Hashtable chats = TestApp.Get<Hashtable>(alice.ChatMgr, "_chats");
			Assert.True(TestApp.WaitFor(() => chats.Count == 1, 10000));
			Assert.Equal(102, ((ChatForm)new ArrayList(chats.Values)[0]).User.ID);
		}

		private class NoAttributes : IAttributes
		{
			public int Length { get { return 0; } }
			public string GetQName(int index) { return null; }
			public string GetValue(int index) { return null; }
		}

		/// <summary>The reader reports white space as text, between stanzas and after a child element.</summary>
		[Fact]
		public void WhiteSpaceAroundStanzasKeepsTheMessage()
		{
			App alice = TestApp.Create(TestApp.NewUserDir());
			_apps.Add(alice);
			JabberMgr.Message message = null;
			alice.JabberMgr.OnMessage += delegate(JabberMgr.Message m) { message = m; };
			alice.JabberMgr.StartElement("", "stream:stream", "stream:stream", new NoAttributes());
			alice.JabberMgr.Characters("\n".ToCharArray(), 0, 1);
			alice.JabberMgr.StartElement("", "message", "message", new NoAttributes());
			alice.JabberMgr.StartElement("", "body", "body", new NoAttributes());
			alice.JabberMgr.Characters("Hi".ToCharArray(), 0, 2);
			alice.JabberMgr.EndElement("", "body", "body");
			alice.JabberMgr.Characters("\n".ToCharArray(), 0, 1);
			alice.JabberMgr.EndElement("", "message", "message");
			Assert.Equal("Hi", message.Body);
		}

		/// <summary>
		/// Close on the main thread while the connect thread waits for it to start the I/O threads;
		/// an interrupt after ten seconds ends a Close that hangs.
		/// </summary>
		[Fact]
		public void CloseWhileTheConnectionWaitsForTheMainThreadEnds()
		{
			App alice = TestApp.Create(TestApp.NewUserDir(), "-disablebonjourbrowser");
			_apps.Add(alice);
			TestApp.SetAccount(alice, "alice", "alicepw");
			alice.JabberMgr.Open();
			TestApp.Call(alice.JabberMgr, "OnConnectTimer", null, EventArgs.Empty);
			Thread.Sleep(1000);
			Thread main = Thread.CurrentThread;
			using (new Timer(state => main.Interrupt(), null, 10000, Timeout.Infinite))
			{
				alice.JabberMgr.Close();
			}
			Assert.Equal(JabberMgr.JabberState.NotConnected, alice.JabberMgr.State);
		}

		[Fact]
		public void LocationRoomIsEnteredAndThePreviousOneLeft()
		{
			App alice = InRoom(Synced("alice"));
			App bob = InRoom(Synced("bob"));
			List<string> froms = new List<string>();
			alice.JabberMgr.OnPresence += delegate(JabberMgr.Presence presence)
			{
				lock (froms)
				{
					froms.Add(presence.From + " " + presence.Type);
				}
			};

			bob.JabberMgr.Location = "Cafe";
			alice.JabberMgr.Location = "Cafe";
			Assert.True(TestApp.WaitFor(() => froms.Contains("cafe@conference.localhost/102 "), 10000));
			// The directory names the location alice is in by its plain title and holds no Nearby room.
			JabberMgr.DirectoryIQ directory = null;
			alice.JabberMgr.OnDirectoryIQ += delegate(JabberMgr.DirectoryIQ iq) { directory = iq; };
			alice.JabberMgr.GetDirectory();
			Assert.True(TestApp.WaitFor(() => directory != null, 10000));
			ArrayList rooms = new ArrayList(directory.Rooms);
			rooms.Sort();
			Assert.Equal("Cafe Library", string.Join(" ", rooms.ToArray()));
			alice.JabberMgr.Location = "Library";
			Assert.True(TestApp.WaitFor(() => froms.Contains("cafe@conference.localhost/101 unavailable")
				&& froms.Contains("library@conference.localhost/101 "), 10000));
		}

		[Fact]
		public void WrongPasswordAbortsTheReaderAndReconnectsLater()
		{
			App alice = TestApp.Create(TestApp.NewUserDir(), "-disablebonjourbrowser", "-jabberconnect", "1");
			_apps.Add(alice);
			TestApp.SetAccount(alice, "alice", "wrong");
			List<JabberMgr.JabberState> states = new List<JabberMgr.JabberState>();
			alice.JabberMgr.OnStateChanged += delegate(JabberMgr.JabberState oldState, JabberMgr.JabberState newState)
			{
				lock (states)
				{
					states.Add(newState);
				}
			};
			alice.JabberMgr.Open();
			TestApp.Call(alice.JabberMgr, "OnConnectTimer", null, EventArgs.Empty);

			Assert.True(TestApp.WaitFor(() => states.FindAll(s => s == JabberMgr.JabberState.LoggingIn).Count == 2, 15000));
			Assert.DoesNotContain(JabberMgr.JabberState.LoggedIn, states);
			Assert.Equal(JabberMgr.JabberState.NotConnected, states[states.IndexOf(JabberMgr.JabberState.LoggingIn) + 1]);
		}

		[Fact]
		public void PresenceWithANonNumericAvailabilityIsDropped()
		{
			App bob = InRoom(Synced("bob"));
			bob.JabberMgr.OutputData("<presence to=\"nearby@conference.localhost\"><x xmlns=\"valsaza:presence\">"
				+ "<availability>high</availability><fullName>bob</fullName></x></presence>");
			App alice = Synced("alice");
			bool seen = false;
			alice.JabberMgr.OnPresence += delegate(JabberMgr.Presence presence)
			{
				seen |= presence.From == "nearby@conference.localhost/102" && presence.Availability == "high";
			};
			InRoom(alice);
			Assert.True(TestApp.WaitFor(() => seen, 10000));
			TestApp.WaitFor(() => false, 500);
			Assert.Null(alice.PresenceMgr.GetUserByID(102));

			bob.JabberMgr.UpdateRoomPresence(null);
			Assert.True(TestApp.WaitFor(() => alice.PresenceMgr.GetUserByID(102) != null, 10000));
		}
	}
}
