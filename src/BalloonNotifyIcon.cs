using System;
using System.Windows.Forms;

namespace Valsaza
{
	/// <summary>
	/// A tray icon of its own, beside MainForm's _notifyIcon, that appears only while its balloon
	/// shows: hiding the icon when the time is up takes the balloon away with it.
	/// </summary>
	public class BalloonNotifyIcon
	{
		private NotifyIcon _notifyIcon;
		private Timer _hideTimer;

		public BalloonNotifyIcon()
		{
			_notifyIcon = new NotifyIcon();
			_notifyIcon.Icon = ImageUtils.LoadIcon("GreenNotifyIcon");
			_notifyIcon.Text = App.Name;
			_hideTimer = new Timer();
			_hideTimer.Tick += new EventHandler(OnHideTimerTick);
		}

		/// <summary>
		/// There is one balloon at a time, so the id is not used: a new balloon replaces the one
		/// showing and restarts its time.
		/// </summary>
		public void ShowBalloon(uint id, string title, string text, int timeoutMillis)
		{
			_hideTimer.Enabled = false;
			_notifyIcon.Visible = true;
			_notifyIcon.ShowBalloonTip(timeoutMillis, title, text, ToolTipIcon.Info);
			_hideTimer.Interval = timeoutMillis;
			_hideTimer.Enabled = true;
		}

		private void OnHideTimerTick(object sender, EventArgs e)
		{
			_hideTimer.Enabled = false;
			_notifyIcon.Visible = false;
		}
	}
}
