using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace Valsaza.Tests
{
	/// <summary>
	/// Data and status syncs through SyncMgr, DataMgr and SettingsMgr as App joins them, against
	/// the sync server stand-in; each test starts from the stand-in's own friends.xml for alice.
	/// </summary>
	[Collection("Servers")]
	public class SyncTests : IDisposable
	{
		private const string AliceFolder = "/tmp/valsaza-servers/data/alice";
		private readonly App _app;
		private App _bob;
		/// <summary>
		/// Status texts of the current sync, in the order they were reported; cleared at the start
		/// of each Sync.
		/// </summary>
		private readonly List<string> _texts = new List<string>();
		private SyncMgr.SyncType _type;
		private SyncMgr.SyncState _state;

		public SyncTests()
		{
			// Overwrites the server copy of alice's friends with the repository's copy, undoing
			// any change an earlier test sent to the server.
			File.Copy(Path.Combine(TestApp.RepoDir, "stubs/syncserver/data/alice/friends.xml"), AliceFriends, true);
			_app = TestApp.Create(TestApp.NewUserDir());
			TestApp.SetAccount(_app, "alice", "alicepw");
			_app.SyncMgr.Open();
		}

		public void Dispose()
		{
			_app.SyncMgr.Close();
			_app.DataMgr.Close();
			_app.MainForm.Dispose();
			if (_bob != null)
			{
				_bob.SyncMgr.Close();
				_bob.DataMgr.Close();
				_bob.MainForm.Dispose();
			}
		}

		private static string AliceFriends
		{
			get { return AliceFolder + "/friends.xml"; }
		}

		/// <summary>
		/// Runs a sync of alice's App, or of another, to its end; a data sync that succeeds is
		/// installed and opened as App.OnSyncProgress does.
		/// </summary>
		private SyncMgr.SyncState Sync(Action start, App app = null)
		{
			app = app ?? _app;
			_texts.Clear();
			// The state is reset first so that a result left from the previous sync cannot end the
			// wait at once.
			_state = SyncMgr.SyncState.SyncInProgress;
			SyncMgr.ProgressHandler handler = delegate(SyncMgr.SyncType type, SyncMgr.SyncState state, string status)
			{
				_texts.Add(status);
				_type = type;
				_state = state;
			};
			// The handler is attached before the sync starts so the first status is caught, and
			// detached before the assertion so a timed-out wait does not leave it attached.
			SyncMgr.OnProgress += handler;
			start();
			bool ended = TestApp.WaitFor(() => _state != SyncMgr.SyncState.SyncInProgress, 30000);
			SyncMgr.OnProgress -= handler;
			Assert.True(ended);
			// Installing needs DataMgr closed; a failed or status sync leaves the folder as it is.
			if (_type == SyncMgr.SyncType.Data && _state == SyncMgr.SyncState.SyncSucceeded)
			{
				app.DataMgr.Close();
				app.SyncMgr.InstallNewDataFolder();
				app.DataMgr.Open();
			}
			return _state;
		}

		private SyncMgr.SyncState Sync(SyncMgr.SyncType type, App app = null)
		{
			return Sync(() => (app ?? _app).SyncMgr.Sync(type), app);
		}

		[Fact]
		public void DataSyncInstallsTheAccountAndASecondSyncReplacesIt()
		{
			Assert.Equal(SyncMgr.SyncState.SyncSucceeded, Sync(SyncMgr.SyncType.Data));
			Assert.Equal(new[] { "Connecting.", "Receiving your data.", "Sync complete." }, _texts);
			Assert.True(_app.DataMgr.IsOpen);
			Assert.Equal(101, _app.DataMgr.ValsazaID);
			Assert.Equal("Alice Archer", _app.DataMgr.FullName);
			Assert.Equal(2, _app.DataMgr.Profiles.Count);
			Assert.Equal(1, _app.DataMgr.TotalMatches);
			Assert.Equal("Carol Clark", ((Friend)new ArrayList(_app.DataMgr.Friends)[0]).Name);
			Assert.Equal(202, ((Friend)new ArrayList(_app.DataMgr.UnconfirmedFriends)[0]).ID);

			// The second data sync replaces the installed folder, and the one it replaced is kept
			// beside it with ".old" added to its name.
			Assert.Equal(SyncMgr.SyncState.SyncSucceeded, Sync(SyncMgr.SyncType.Data));
			Assert.True(_app.DataMgr.IsOpen);
			Assert.True(Directory.Exists(_app.DataMgr.DataFolder + ".old"));
		}

		[Fact]
		public void StatusCheckSeesNewServerDataAndTheNextTickSyncsIt()
		{
			Sync(SyncMgr.SyncType.Data);
			Assert.Equal(SyncMgr.SyncState.SyncSucceeded, Sync(SyncMgr.SyncType.Status));
			Assert.False(_app.SyncMgr.ServerHasNewData);

			// Touching a server file's write time is what the status check reports as new server
			// data.
			File.SetLastWriteTimeUtc(AliceFolder + "/2.profile.xml", DateTime.UtcNow);
			Sync(SyncMgr.SyncType.Status);
			Assert.True(_app.SyncMgr.ServerHasNewData);
			_app.MainForm.Show();
			// The idle handler shows the yellow data icon once the status check has seen new data
			// on the server.
			TestApp.Call(_app.MainForm, "OnIdle", null, EventArgs.Empty);
			Assert.Same(TestApp.Get<Icon>(_app.MainForm, "_yellowDataIcon"),
				TestApp.Get<StatusBarPanel>(_app.MainForm, "_dataStatusBarPanel").Icon);

			// A tick of the background timer runs a data sync when the server has new data, and
			// the helper installs it as usual.
			Assert.Equal(SyncMgr.SyncState.SyncSucceeded, Sync(() => TestApp.Call(_app.SyncMgr, "OnBackgroundSyncTimer", null, EventArgs.Empty)));
			Assert.Equal(SyncMgr.SyncType.Data, _type);
		}

		[Fact]
		public void ConfirmedFriendsReachTheServer()
		{
			Sync(SyncMgr.SyncType.Data);
			// All unconfirmed friends become confirmed and none are left pending, so the next sync
			// clears every confirm mark on the server.
			_app.DataMgr.SetConfirmedFriends(new ArrayList(_app.DataMgr.UnconfirmedFriends));
			_app.DataMgr.SetNotConfirmedFriends(new ArrayList());

			Assert.Equal(SyncMgr.SyncState.SyncSucceeded, Sync(SyncMgr.SyncType.Data));
			Assert.DoesNotContain("confirm=", File.ReadAllText(AliceFriends));
			Assert.Empty(_app.DataMgr.UnconfirmedFriends);
			Assert.Equal(2, _app.DataMgr.Friends.Count);
		}

		[Fact]
		public void BlockedAndUnblockedUsersReachTheServer()
		{
			_bob = TestApp.Create(TestApp.NewUserDir());
			TestApp.SetAccount(_bob, "bob", "bobpw");
			_bob.SyncMgr.Open();
			Sync(SyncMgr.SyncType.Data, _bob);
			Sync(SyncMgr.SyncType.Data);
			// A User is built just to name bob's ID, 102, for the block.
			_app.DataMgr.BlockUser(new User(_app, 102, "Bob Baker", 0, "", Profile.InvalidProfileID, 0, "bob", 1, 0));
			Sync(SyncMgr.SyncType.Data);
			Assert.Contains("<block id=\"102\"", File.ReadAllText(AliceFriends));
			Assert.True(_app.DataMgr.IsBlockedUserID(102));
			// The block works both ways: bob's status check sees it and his sync blocks alice.
			Sync(SyncMgr.SyncType.Status, _bob);
			Assert.True(_bob.SyncMgr.ServerHasNewData);
			Sync(SyncMgr.SyncType.Data, _bob);
			Assert.True(_bob.DataMgr.IsBlockedUserID(101));

			// Unblocking all must clear the server entry, and bob's next status check and data
			// sync must drop his block of alice as well.
			_app.DataMgr.UnblockAllUsers();
			Sync(SyncMgr.SyncType.Data);
			Assert.DoesNotContain("<block", File.ReadAllText(AliceFriends));
			Assert.Equal(0, _app.DataMgr.NumBlockedUsers);
			Sync(SyncMgr.SyncType.Status, _bob);
			Assert.True(_bob.SyncMgr.ServerHasNewData);
			Sync(SyncMgr.SyncType.Data, _bob);
			Assert.Equal(0, _bob.DataMgr.NumBlockedUsers);
		}

		[Fact]
		public void WrongPasswordFailsWithTheServersTextAndInstallsNothing()
		{
			TestApp.SetAccount(_app, "alice", "wrong");
			Assert.Equal(SyncMgr.SyncState.SyncFailed, Sync(SyncMgr.SyncType.Data));
			Assert.Equal("Invalid username or password.", _texts[_texts.Count - 1]);
			// A failed sign-in leaves neither the live data folder nor a ".new" folder.
			Assert.False(Directory.Exists(_app.DataMgr.DataFolder));
			Assert.False(Directory.Exists(_app.DataMgr.DataFolder + ".new"));
		}

		[Fact]
		public void CancelledSyncLeavesTheLiveDataUntouched()
		{
			Sync(SyncMgr.SyncType.Data);
			string properties = File.ReadAllText(_app.DataMgr.DataFolder + "/properties.xml");

			Assert.Equal(SyncMgr.SyncState.SyncFailed, Sync(() =>
			{
				// The cancel comes right after the start, so the sync fails with the cancel text,
				// and the live properties file and open DataMgr stay as they were.
				_app.SyncMgr.Sync(SyncMgr.SyncType.Data);
				_app.SyncMgr.CancelSync();
			}));
			Assert.Equal("Sync cancelled.", _texts[_texts.Count - 1]);
			Assert.Equal(properties, File.ReadAllText(_app.DataMgr.DataFolder + "/properties.xml"));
			Assert.False(Directory.Exists(_app.DataMgr.DataFolder + ".new"));
			Assert.True(_app.DataMgr.IsOpen);
		}
	}
}
