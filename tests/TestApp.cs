using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Valsaza.Tests
{
	/// <summary>
	/// Builds an App whose managers are joined as App.Run joins them, on the test's thread
	/// (which plays the main thread), without showing a window or a dialog.
	/// </summary>
	public static class TestApp
	{
		private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

		public static App Create(string userDir, params string[] args)
		{
			Directory.CreateDirectory(userDir);
			App app = (App)Activator.CreateInstance(typeof(App), true);
			string[] allArgs = new string[args.Length + 1];
			allArgs[0] = "-userdir=" + userDir;
			args.CopyTo(allArgs, 1);
			Call(app, "ParseCommandLine", new object[] { allArgs });
			Set(app, "_mainThread", Thread.CurrentThread);
			Set(app, "_resourceMgr", new ResourceManager("Valsaza.App", typeof(App).Assembly));
			Set(app, "_chatMgr", new ChatMgr(app));
			Set(app, "_dataMgr", new DataMgr(app));
			Set(app, "_ndisMgr", new NdisMgr(app));
			Set(app, "_presenceMgr", new PresenceMgr(app));
			Set(app, "_jabberMgr", new JabberMgr(app));
			Set(app, "_settingsMgr", new SettingsMgr(app));
			Set(app, "_syncMgr", new SyncMgr(app));
			Set(app, "_trackingMgr", new TrackingMgr(app));
			app.SyncMgr.IsDataEncrypted = true;
			app.SettingsMgr.Open();
			MainForm mainForm = new MainForm(app);
			mainForm.CreateControl();
			IntPtr handle = mainForm.Handle;
			Set(app, "_mainForm", mainForm);
			return app;
		}

		/// <summary>The repository's folder, the one that holds Valsaza.csproj.</summary>
		public static string RepoDir
		{
			get
			{
				string dir = AppDomain.CurrentDomain.BaseDirectory;
				while (!File.Exists(Path.Combine(dir, "Valsaza.csproj")))
				{
					dir = Path.GetDirectoryName(dir);
				}
				return dir;
			}
		}

		/// <summary>A new, empty user folder.</summary>
		public static string NewUserDir()
		{
			string dir = Path.Combine(Path.GetTempPath(), "valsaza-test-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		/// <summary>Settings for an account on the local servers, as the Options dialog saves them.</summary>
		public static void SetAccount(App app, string username, string password)
		{
			app.SettingsMgr.Username = username;
			app.SettingsMgr.Password = password;
			app.SettingsMgr.SyncServer = "localhost";
			app.SettingsMgr.Save();
		}

		/// <summary>Runs the main thread's messages until the condition holds or the time is up.</summary>
		public static bool WaitFor(Func<bool> condition, int millis)
		{
			Stopwatch watch = Stopwatch.StartNew();
			while (!condition())
			{
				if (watch.ElapsedMilliseconds > millis)
				{
					return false;
				}
				Application.DoEvents();
				Thread.Sleep(20);
			}
			return true;
		}

		public static object Call(object target, string method, params object[] args)
		{
			try
			{
				return target.GetType().GetMethod(method, AnyInstance).Invoke(target, args);
			}
			catch (TargetInvocationException e)
			{
				throw e.InnerException;
			}
		}

		public static void Set(object target, string field, object value)
		{
			target.GetType().GetField(field, AnyInstance).SetValue(target, value);
		}

		public static T Get<T>(object target, string field)
		{
			return (T)target.GetType().GetField(field, AnyInstance).GetValue(target);
		}
	}

	/// <summary>
	/// Starts the servers from stubs/ (the sync server stand-in and ejabberd) once for the tests
	/// that need them, with the same script as the README.
	/// </summary>
	public class ServersFixture
	{
		public ServersFixture()
		{
			ProcessStartInfo info = new ProcessStartInfo("bash", "stubs/start-servers.sh");
			info.WorkingDirectory = TestApp.RepoDir;
			info.UseShellExecute = false;
			using (Process process = Process.Start(info))
			{
				process.WaitForExit();
				Assert.Equal(0, process.ExitCode);
			}
		}
	}

	[CollectionDefinition("Servers")]
	public class ServersCollection : ICollectionFixture<ServersFixture>
	{
	}
}
