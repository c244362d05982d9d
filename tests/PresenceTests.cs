using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Xunit;
using Timer = System.Windows.Forms.Timer;

namespace Valsaza.Tests
{
	/// <summary>
	/// Nearby people, direct chat, Discover, blocking, proximity mode and usage records: Apps on the
	/// test thread, each with a data folder written here under an ID of its own (so no running
	/// instance's registration is in the way), finding each other through the Rendezvous stand-in.
	/// </summary>
	public class PresenceTests : IDisposable
	{
		/// <summary>
		/// Every App made by Side, in creation order, so Dispose can close each one even when a
		/// test fails partway.
		/// </summary>
		private readonly List<App> _apps = new List<App>();

		public void Dispose()
		{
			// Managers close in the reverse of the order Side opens them: presence and chat first,
			// data last.
			foreach (App app in _apps)
			{
				app.PresenceMgr.Close(App.CloseStatus.Exit);
				app.ChatMgr.Close(App.CloseStatus.Exit);
				app.NdisMgr.Close(App.CloseStatus.Exit);
				app.TrackingMgr.Close();
				app.DataMgr.Close();
				app.MainForm.Dispose();
			}
		}

		private static void Write(string folder, string name, byte[] data)
		{
			CryptoUtils.WriteFile(folder + "/" + name, data);
		}

		private static void Picture(string path, Color color)
		{
			// An 8x8 picture of one colour saved as JPEG; the chat test later reads pixel (4, 4)
			// and tells the colours apart by the blue channel only.
			using (Bitmap bitmap = new Bitmap(8, 8))
			using (Stream file = File.Create(path))
			{
				Graphics.FromImage(bitmap).Clear(color);
				bitmap.Save(file, ImageFormat.Jpeg);
			}
		}

		/// <summary>
		/// An App opened as App.Open opens it. Profile 1 has three items after its header, all
		/// matching the other side; profile 2 holds no record for it; a friend in common with a
		/// comment: the other's score is 4. Own picture red for odd IDs, blue for even ones; the
		/// stored picture of the other is gray.
		/// </summary>
		private App Side(int id, int otherId, string username)
		{
			App app = TestApp.Create(TestApp.NewUserDir());
			_apps.Add(app);
			TestApp.SetAccount(app, username, "pw");
			string data = app.DataMgr.DataFolder;
			Directory.CreateDirectory(data);
			Write(data, "1.profile.xml", Encoding.UTF8.GetBytes("<profile id=\"1\" name=\"Music\"><item label=\"Music\" value=\"\" type=\"Header\" bold=\"true\"/>" +
				"<item label=\"Genre:\" value=\"Jazz\"/><item label=\"Plays\" value=\"Piano\"/><item label=\"Concerts:\" value=\"6\"/></profile>"));
			// The other side's ID goes into the first four bytes in the machine's byte order; the
			// remaining bytes stay zero apart from the one set next.
			byte[] matches = new byte[25];
			BitConverter.GetBytes(otherId).CopyTo(matches, 0);
			matches[4] = 0x70;
			Write(data, "1.matches.dat", matches);
			Write(data, "2.profile.xml", Encoding.UTF8.GetBytes("<profile id=\"2\" name=\"Hiking\"><item label=\"Region:\" value=\"Alps\"/></profile>"));
			Write(data, "2.matches.dat", new byte[20]);
			Write(data, "friends.xml", Encoding.UTF8.GetBytes("<friends><friend name=\"Carol\" id=\"201\"><comment>From the choir</comment><id>" + otherId + "</id></friend></friends>"));
			// The own picture is named by the plain ID and the stored picture of the other by
			// "<otherId>.user.jpg", so the chat test can tell which one a window shows.
			Picture(data + "/" + id + ".jpg", id % 2 == 1 ? Color.Red : Color.Blue);
			Picture(data + "/" + otherId + ".user.jpg", Color.Gray);
			Properties properties = new Properties(data + "/properties.xml");
			properties.Open();
			properties.PutProp(DataMgr.ClientIDProp, id.ToString());
			// The hash is taken from the data folder and the ID, so it runs only after every file
			// above has been written into that folder.
			properties.PutProp(SyncMgr.MasterHashProp, Convert.ToBase64String(app.SyncMgr.CalcMasterHash(data, id)));
			properties.Save();
			// DataMgr must be open before the other managers and the main form load; the assertion
			// stops the test here if the folder was not accepted.
			app.DataMgr.Open();
			Assert.True(app.DataMgr.IsOpen);
			app.TrackingMgr.Open();
			app.NdisMgr.Open();
			app.ChatMgr.Open();
			app.PresenceMgr.Open();
			app.MainForm.Show();
			app.MainForm.Reload();
			return app;
		}

		/// <summary>Two sides, each listing the other; returns the second as the first sees it.</summary>
		private User Pair(int id, out App a, out App b)
		{
			a = Side(id, id + 1, "ann");
			b = Side(id + 1, id, "ben");
			// Out parameters cannot be captured in a lambda, so the wait reads them through these
			// locals.
			App first = a, second = b;
			// Both directions must resolve within 10 s; a side that sees the other while the other
			// does not yet see it is not enough.
			Assert.True(TestApp.WaitFor(() => first.PresenceMgr.GetUserByID(id + 1) != null && second.PresenceMgr.GetUserByID(id) != null, 10000));
			return a.PresenceMgr.GetUserByID(id + 1);
		}

		private static ListView List(App app)
		{
			return TestApp.Get<ListView>(app.MainForm, "_matchesListView");
		}

		private static string CountLabel(App app)
		{
			return TestApp.Get<Label>(app.MainForm, "_matchesCountLabel").Text;
		}

		/// <summary>The event types in stats.dat, after its 8-byte header.</summary>
		private static List<int> Events(App app)
		{
			// Saving first puts records still held in memory into the file; FileShare.ReadWrite
			// lets the read open a file that is also open for writing.
			app.TrackingMgr.Save();
			byte[] data;
			using (FileStream file = new FileStream(app.DataMgr.DataFolder + "/stats.dat", FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				data = new BinaryReader(file).ReadBytes((int)file.Length);
			}
			Assert.Equal("JambDat\u0003", Encoding.ASCII.GetString(data, 0, 8));
			// Payload size in bytes for each event type, indexed by the type byte. Each record is
			// the type byte plus four more bytes plus its payload: a type 4 record takes 5 + 5 =
			// 10 bytes, a type 1 record takes 5. A type byte of 11 or more falls outside this
			// table and throws.
			int[] sizes = { 0, 0, 0, 1, 5, 5, 5, 5, 9, 1, 0 };
			List<int> events = new List<int>();
			// Records start right after the 8-byte header, and each step skips one whole record to
			// reach the next type byte.
			for (int i = 8; i < data.Length; i += 5 + sizes[data[i]])
			{
				events.Add(data[i]);
			}
			return events;
		}

		[Fact]
		public void TwoSidesListEachOtherUntilOneQuits()
		{
			App a, b;
			User ben = Pair(7101, out a, out b);
			b.PresenceMgr.TagLine = "Bass player";
			// The tag line travels to the other side asynchronously, so the test waits for ann's
			// copy of ben to change before it checks the list.
			Assert.True(TestApp.WaitFor(() => ben.TagLine == "Bass player", 5000));

			Assert.Equal("ben", ben.FullName);
			Assert.Equal(4, ben.TotalScore);
			ListViewItem item = List(a).Items[0];
			// Sub-items 1 to 3 of the row are the name, a 12-character column and the tag line.
			Assert.Equal(new[] { "ben", new string('\u05C0', 12), "Bass player" }, new[] { item.SubItems[1].Text, item.SubItems[2].Text, item.SubItems[3].Text });
			Assert.Equal("1 of 1 user", CountLabel(a));
			Assert.Equal("Bass player", TestApp.Get<TextBox>(b.MainForm, "_tagLineTextBox").Text);
			// When a nearby user is listed, the tray shows the green icon instance held by the
			// form, so the check compares references and not images.
			Assert.Same(TestApp.Get<Icon>(a.MainForm, "_greenTrayIcon"), TestApp.Get<NotifyIcon>(a.MainForm, "_notifyIcon").Icon);
			Assert.Contains((int)TrackingMgr.EventType.UserFound, Events(a));

			// Only ben's presence is closed; ann must notice the departure on her own and remove
			// him from the list and from the count label.
			b.PresenceMgr.Close(App.CloseStatus.Exit);
			Assert.True(TestApp.WaitFor(() => a.PresenceMgr.GetUserByID(7102) == null, 5000));
			Assert.Empty(List(a).Items);
			Assert.Equal("", CountLabel(a));
		}

		[Fact]
		public void AvailabilityAndMatchProfileHideAndShowTheOtherOnBothSides()
		{
			App a, b;
			User ben = Pair(7201, out a, out b);
			User ann = b.PresenceMgr.GetUserByID(7201);

			// Ann's own availability change takes effect on her side at once, with no wait: her
			// list counts ben but shows none of 1.
			a.PresenceMgr.Availability = 5;
			Assert.Equal("0 of 1 user", CountLabel(a));
			// Ben sees the change only once it arrives over the network, and then he hides ann.
			Assert.True(TestApp.WaitFor(() => ann.Availability == 5, 5000));
			Assert.Empty(List(b).Items);
			a.PresenceMgr.Availability = 0;
			Assert.True(TestApp.WaitFor(() => List(b).Items.Count == 1, 5000));

			// Profile 2 holds no match record for the other side, so choosing it empties ben's
			// list at once and, once ann receives it, ann's list as well.
			b.PresenceMgr.MatchProfileID = 2;
			Assert.Empty(List(b).Items);
			Assert.True(TestApp.WaitFor(() => ben.MatchProfileID == 2, 5000));
			Assert.Empty(List(a).Items);
			b.PresenceMgr.MatchProfileID = 1;
			Assert.True(TestApp.WaitFor(() => List(a).Items.Count == 1, 5000));
		}

		[Fact]
		public void DiscoverShowsTheOfflineDetailsOfTheSelectedUser()
		{
			App a, b;
			User ben = Pair(7301, out a, out b);
			b.PresenceMgr.TagLine = "Bass player";
			Assert.True(TestApp.WaitFor(() => ben.TagLine == "Bass player", 5000));
			// Selecting a user and making the Discover form visible makes it load that user's
			// details into the text box inside its HTML view.
			a.MainForm.SelectedUser = ben;
			Form discover = TestApp.Get<Form>(a.MainForm, "_userInfoForm");
			discover.Visible = true;
			TextBox text = TestApp.Get<TextBox>(TestApp.Get<Control>(discover, "_infoHtmlView"), "_textBox");

			// The details arrive asynchronously, so the test waits for the profile heading before
			// it checks the other lines.
			Assert.True(TestApp.WaitFor(() => text.Text.Contains("Profile: Music"), 10000));
			foreach (string line in new[] { "ben", "Bass player", "Shared Friends", "Carol", "From the choir", "Genre: Jazz", "Piano", "Concerts: 6" })
			{
				Assert.Contains(line, text.Text);
			}

			// The server's page has the user's picture and name put in.
			XmlDocument page = new XmlDocument();
			page.LoadXml("<html><body><pictureAndUserName/></body></html>");
			TestApp.Call(discover, "ExpandDoc", page);
			Assert.Contains(ben.PictureUrl, page.OuterXml);
		}

		[Fact]
		public void DirectChatCarriesMessagesTypingAndPicturesUntilOneSideCloses()
		{
			App a, b;
			User ben = Pair(7401, out a, out b);
			// StartChat opens ann's window and stores it in the chat table keyed by the User
			// object.
			a.ChatMgr.StartChat(ben, null);
			ChatForm annChat = (ChatForm)TestApp.Get<Hashtable>(a.ChatMgr, "_chats")[ben];
			annChat.ActiveControl = TestApp.Get<TextBox>(annChat, "_inputTextBox");
			// The toolbar's check on idle, with the input box active: an empty clipboard must not throw.
			TestApp.Call(annChat, "OnIdle", null, EventArgs.Empty);
			// A message can be sent only after ann knows ben's address, so the test waits for it.
			Assert.True(TestApp.WaitFor(() => ben.IPAddress != null, 5000));
			Send(annChat, "Hello");

			Hashtable benChats = TestApp.Get<Hashtable>(b.ChatMgr, "_chats");
			// Ben's window is created by the incoming message, so the test waits for both the
			// window and the text of the message.
			Assert.True(TestApp.WaitFor(() => benChats.Count == 1 && Text(benChats).Contains("ann: Hello"), 5000));
			ChatForm benChat = (ChatForm)new ArrayList(benChats.Values)[0];
			// A single key press on ben's side should start ann's typing timer through the typing
			// notice it sends.
			Key(benChat, 'H');
			Assert.True(TestApp.WaitFor(() => TestApp.Get<Timer>(annChat, "_userTypingTimer").Enabled, 5000));
			TestApp.Get<TextBox>(benChat, "_inputTextBox").Text = "Hi Ann";
			// A carriage-return key press sends the text already in the input box.
			Key(benChat, '\r');
			Assert.True(TestApp.WaitFor(() => TestApp.Get<RichTextBox>(annChat, "_chatRichTextBox").Text.Contains("ben: Hi Ann"), 5000));

			PictureBox picture = TestApp.Get<PictureBox>(annChat, "_userPictureBox");
			// Ann's window starts with the stored gray picture, whose blue value is about 128.
			// Ben's own picture is blue because his ID, 7402, is even, so after SendPicture the
			// blue value rises above 200.
			Assert.True(((Bitmap)picture.Image).GetPixel(4, 4).B < 200);
			TestApp.Call(benChat, "SendPicture");
			Assert.True(TestApp.WaitFor(() => ((Bitmap)picture.Image).GetPixel(4, 4).B > 200, 5000));

			// Closing ann's window must reach ben, whose window is marked closed and shows the
			// "other user left" text from the resources.
			annChat.Close();
			Assert.True(TestApp.WaitFor(() => benChat.IsChatClosed, 5000));
			Assert.Contains(a.ResourceMgr.GetString("ChatOtherUserLeftInfo"), Text(benChats));
			Assert.Contains((int)TrackingMgr.EventType.ChatRequestSent, Events(a));
			Assert.Contains((int)TrackingMgr.EventType.ChatEnded, Events(a));
			Assert.Contains((int)TrackingMgr.EventType.ChatRequestReceived, Events(b));

			// A message that comes before the window is loaded shows once it is.
			ChatForm queued = new ChatForm(a, ben);
			XmlDocument message = new XmlDocument();
			message.LoadXml("<message type=\"chat\"><body>Are you there?</body></message>");
			queued.OnJabberMessage(new JabberMgr.Message(message.DocumentElement));
			queued.Show();
			Assert.Contains("ben: Are you there?", TestApp.Get<RichTextBox>(queued, "_chatRichTextBox").Text);
			queued.Dispose();
		}

		/// <summary>
		/// Close on the main thread while the listener waits for it to start a chat; an interrupt
		/// after ten seconds ends a Close that hangs.
		/// </summary>
		[Fact]
		public void CloseWhileAnAcceptedChatWaitsForTheMainThreadEnds()
		{
			App a = Side(7451, 7452, "ann");
			// The open connection makes the chat listener accept a chat, and the half-second sleep
			// lets it get that far before Close runs.
			using (TcpClient client = new TcpClient("localhost", a.ChatMgr.ServicePort))
			{
				Thread.Sleep(500);
				Thread main = Thread.CurrentThread;
				// If Close is still running after 10 s, the timer interrupts the test thread;
				// disposing the timer after Close returns stops a later interrupt.
				using (new System.Threading.Timer(state => main.Interrupt(), null, 10000, Timeout.Infinite))
				{
					a.ChatMgr.Close(App.CloseStatus.Exit);
				}
			}
			Assert.False(a.ChatMgr.IsOpen);
		}

		/// <summary>A call that the control could not run is not run with a later one.</summary>
		[Fact]
		public void ControlInvokerDropsACallThatCouldNotRun()
		{
			List<string> calls = new List<string>();
			using (Control control = new Control())
			{
				// The first call happens while the control has no handle; reading Handle then
				// creates the handle before the second call.
				ControlInvoker invoker = new ControlInvoker(control);
				invoker.Invoke(delegate(object[] args) { calls.Add((string)args[0]); }, "before the handle");
				control.CreateControl();
				IntPtr handle = control.Handle;
				invoker.Invoke(delegate(object[] args) { calls.Add((string)args[0]); }, "after");
			}
			Assert.Equal(new[] { "after" }, calls);
		}

		private static void Send(ChatForm chat, string text)
		{
			TestApp.Get<TextBox>(chat, "_inputTextBox").Text = text;
			TestApp.Call(chat, "OnSendButtonClick", null, EventArgs.Empty);
		}

		private static void Key(ChatForm chat, char key)
		{
			// The parameter types choose the two-argument event handler rather than the
			// one-argument OnKeyPress that Control also declares.
			MethodInfo onKeyPress = typeof(ChatForm).GetMethod("OnKeyPress", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(object), typeof(KeyPressEventArgs) }, null);
			onKeyPress.Invoke(chat, new object[] { null, new KeyPressEventArgs(key) });
		}

		private static string Text(Hashtable chats)
		{
			// Returns the text of the first window the table yields, or "" when there is none; the
			// tests read it only when one chat is open.
			foreach (ChatForm chat in chats.Values)
			{
				return TestApp.Get<RichTextBox>(chat, "_chatRichTextBox").Text;
			}
			return "";
		}

		[Fact]
		public void ABlockedUserStaysHiddenUntilUnblockAll()
		{
			App a, b;
			User ben = Pair(7501, out a, out b);
			// Blocking alone does not remove the row, so the form's removal handler is called
			// directly, as it would be for a user who left.
			a.DataMgr.BlockUser(ben);
			TestApp.Call(a.MainForm, "OnUserRemoved", ben);
			// A later update from ben still reaches ann's copy of him, but the row must not come
			// back while he is blocked.
			b.PresenceMgr.TagLine = "Still here";
			Assert.True(TestApp.WaitFor(() => ben.TagLine == "Still here", 5000));
			Assert.Empty(List(a).Items);

			// Unblocking does not restore the row by itself; the Reload call rebuilds the list.
			a.DataMgr.UnblockAllUsers();
			a.MainForm.Reload();
			Assert.Single(List(a).Items);
		}

		[Fact]
		public void ProximityModeSetsTheAdHocNetworkAndExits()
		{
			App a = Side(7601, 7602, "ann");
			// The dialog closes itself once the adapter reports the network.
			Assert.Equal(DialogResult.OK, new AdHocConnectForm(a).ShowDialog());
			Assert.True(a.NdisMgr.IsAdHocMode);
			Assert.Equal(NdisMgr.ValsazaSsidName, a.NdisMgr.GetSsidName());
			Assert.False(a.NdisMgr.HasSeparateHotspotAndProximityAdapters);
			Assert.True(a.PresenceMgr.IsOpen);

			a.NdisMgr.ExitAdHocMode();
			Assert.False(a.NdisMgr.IsAdHocMode);
			Assert.True(a.PresenceMgr.IsOpen);

			// The close box while connecting gives up as Cancel does.
			AdHocConnectForm connecting = new AdHocConnectForm(a);
			// While the dialog is connecting, presence is closed; closing the dialog reopens
			// presence and leaves ad hoc mode off.
			connecting.Show();
			Assert.False(a.PresenceMgr.IsOpen);
			connecting.Close();
			Assert.True(a.PresenceMgr.IsOpen);
			Assert.False(a.NdisMgr.IsAdHocMode);
		}

		[Fact]
		public void UsageRecordsAndTheCrashLogAreWritten()
		{
			App a = Side(7701, 7702, "ann");
			a.TrackingMgr.TrackStartAppEvent();
			a.PresenceMgr.Availability = 3;
			a.PresenceMgr.TagLine = "Jazz";
			a.TrackingMgr.TrackStopAppEvent();
			// The four calls leave four records, one per call and in the same order: a start
			// record, two with payload sizes of 1 and 0 bytes, and a stop record.
			Assert.Equal(new List<int> { 1, 9, 10, 2 }, Events(a));

			string log = Path.Combine(a.UserFolder, "valsaza.log");
			File.WriteAllText(log, "last line of the log");
			// The private log path is pointed at a file written here, so the crash log can be
			// checked for that file's last line.
			TestApp.Set(a, "_logFilePath", log);
			TestApp.Call(a, "WriteCrashLog");
			string crashLog = File.ReadAllText(a.DataMgr.DataFolder + "/crash.log");
			Assert.Contains("Valsaza=" + App.Version, crashLog);
			Assert.Contains("last line of the log", crashLog);
		}

		[Fact]
		public void MatchScoreFollowsTheChosenProfiles()
		{
			App a = Side(7801, 7802, "ann");
			// The user is built with no chosen profile, so his score comes from ann's side alone.
			User ben = new User(a, 7802, "ben", 0, "", Profile.InvalidProfileID, 0, "localhost", 1, 0);
			// Profile 1's three matching items give a match score of 3; the friend in common
			// brings the total score to 4.
			Assert.Equal(3, ben.MatchScore);
			Assert.Equal(4, ben.TotalScore);
			a.PresenceMgr.MatchProfileID = 2;
			// Ann's profile 2 has no record for ben, so his score is 0. Setting his profile to 1
			// does not change that while ann's stays 2, and it returns to 3 once ann's choice is
			// cleared.
			Assert.Equal(0, ben.MatchScore);
			ben.MatchProfileID = 1;
			Assert.Equal(0, ben.MatchScore);
			a.PresenceMgr.MatchProfileID = Profile.InvalidProfileID;
			Assert.Equal(3, ben.MatchScore);
		}

		[Fact]
		public void AnOlderTimeStampIsIgnored()
		{
			App a = Side(7901, 7902, "ann");
			// A record stamped 100 that comes after one stamped 200 is dropped, but a record
			// stamped 0 is always applied.
			Found(a, "new", 200);
			Found(a, "old", 100);
			Assert.Equal("new", a.PresenceMgr.GetUserByID(7902).TagLine);
			Found(a, "unstamped", 0);
			Assert.Equal("unstamped", a.PresenceMgr.GetUserByID(7902).TagLine);
		}

		private static void Found(App app, string tagLine, long timeStamp)
		{
			// Calls the private found-user handler directly, with the same user ID, name and
			// address each time and only the tag line and time stamp changing.
			TestApp.Call(app.PresenceMgr, "OnFoundUser", 7902, "ben", 0, tagLine, Profile.InvalidProfileID, timeStamp, "localhost", 1, 7000);
		}

		[Fact]
		public void TextRecordRoundTripsAndATruncatedOneKeepsWhatIsWhole()
		{
			Type type = typeof(App).Assembly.GetType("Valsaza.ValsazaTextRecord");
			// The record type is not public, so it is created by name through reflection from ID,
			// name, availability, tag line, profile ID and time stamp.
			object record = Activator.CreateInstance(type, 7, "Ann", 3, "a=b", Profile.InvalidProfileID, 99L);
			byte[] data = (byte[])TestApp.Call(record, "ToData");
			object read = Activator.CreateInstance(type, data);
			foreach (string name in new[] { "ValsazaID", "FullName", "Availability", "TagLine", "MatchProfileID", "TimeStamp" })
			{
				Assert.Equal(type.GetProperty(name).GetValue(record), type.GetProperty(name).GetValue(read));
			}

			// Cutting the last two bytes breaks the final entry. The entries before it still read
			// back whole, and the time stamp falls back to 0.
			byte[] truncated = new byte[data.Length - 2];
			Array.Copy(data, truncated, truncated.Length);
			read = Activator.CreateInstance(type, truncated);
			Assert.Equal("a=b", type.GetProperty("TagLine").GetValue(read));
			Assert.Equal(0L, type.GetProperty("TimeStamp").GetValue(read));

			// A tag line past the 255 bytes of an entry is cut at a whole character; the rest is read.
			record = Activator.CreateInstance(type, 7, "Ann", 3, new string('\u00E9', 200), Profile.InvalidProfileID, 99L);
			read = Activator.CreateInstance(type, (byte[])TestApp.Call(record, "ToData"));
			Assert.Equal(new string('\u00E9', 123), type.GetProperty("TagLine").GetValue(read));
			Assert.Equal(99L, type.GetProperty("TimeStamp").GetValue(read));
		}
	}
}
