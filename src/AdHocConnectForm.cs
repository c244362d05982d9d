/*
 * Runs a small dialog that switches the wireless adapter into ad hoc mode in timed steps. On load
 * it suspends the presence manager, stops the wireless configuration service and starts a 500 ms
 * timer. The first tick asks for the ad hoc network, and later ticks poll the adapter's network
 * name until it matches the expected one. A match marks ad hoc mode, reopens presence and closes
 * with OK. Cancel, the close box or ten failed polls restart the service, reopen presence and
 * close with Cancel.
 */
using System;
using System.Drawing;
using System.Text;
using System.Threading;

namespace Valsaza
{
	public class AdHocConnectForm : System.Windows.Forms.Form
	{
		private enum ConnectionState
		{
			StoppingWirelessMananger,
			SettingSsid
		}
		private static readonly log4net.ILog _logger =  log4net.LogManager.GetLogger(typeof(AdHocConnectForm));
		private App _app;
		private ConnectionState _connectionState = ConnectionState.StoppingWirelessMananger;
		/// <summary>
		/// Counts failed name polls in SettingSsid; OnLoad resets it to zero.
		/// </summary>
		private int _nSsidChecks = 0;
		private static readonly int MaxSsidChecks = 10;
		private System.Windows.Forms.Timer _timer;
		private System.Windows.Forms.Button _cancelButton;
		private System.Windows.Forms.Label _statusLabel;

		public AdHocConnectForm(App app)
		{
			InitializeComponent();
			_app = app;
		}
		#region Windows Forms Designer generated code

		private System.ComponentModel.IContainer components;

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this._cancelButton = new System.Windows.Forms.Button();
			this._statusLabel = new System.Windows.Forms.Label();
			this._timer = new System.Windows.Forms.Timer(this.components);
			this.SuspendLayout();
			//
			// _cancelButton
			//
			this._cancelButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this._cancelButton.Location = new System.Drawing.Point(144, 48);
			this._cancelButton.Name = "_cancelButton";
			this._cancelButton.TabIndex = 0;
			this._cancelButton.Text = "Cancel";
			this._cancelButton.Click += new System.EventHandler(this.OnCancelButtonClick);
			//
			// _statusLabel
			// 
			this._statusLabel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this._statusLabel.Location = new System.Drawing.Point(8, 16);
			this._statusLabel.Name = "_statusLabel";
			this._statusLabel.Size = new System.Drawing.Size(208, 16);
			this._statusLabel.TabIndex = 1;
			this._statusLabel.Text = "Connecting...";
			//
			// _timer
			// 
			this._timer.Interval = 500;
			this._timer.Tick += new System.EventHandler(this.OnTimerTick);
			//
			// AdHocConnectForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(226, 77);
			this.Controls.Add(this._statusLabel);
			this.Controls.Add(this._cancelButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "AdHocConnectForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Proximity";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.OnClosing);
			this.Load += new System.EventHandler(this.OnLoad);
			this.ResumeLayout(false);

		}
		#endregion

		private void OnCancelButtonClick(object sender, System.EventArgs e)
		{
			Cancel();
		}

		/// <summary>
		/// The close box, while the timer still runs and no network is made, gives up as Cancel
		/// does.
		/// </summary>
		private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if (_timer.Enabled && DialogResult != System.Windows.Forms.DialogResult.OK)
			{
				Cancel();
			}
		}

		private void OnLoad(object sender, System.EventArgs e)
		{
			// Shows the form before the service calls below, so the status text is visible while
			// they run.
			Visible = true;

			_app.PresenceMgr.Close(App.CloseStatus.Suspend);
			
			UpdateStatus("Shutting down wireless manager...");
			_app.NdisMgr.StopWirelessConfigService();
			_connectionState = ConnectionState.StoppingWirelessMananger;
			_nSsidChecks = 0;
			_timer.Enabled = true;
		}

		private void OnTimerTick(object sender, System.EventArgs e)
		{
			switch (_connectionState)
			{
				case ConnectionState.StoppingWirelessMananger:
					UpdateStatus("Creating network...");
					_app.NdisMgr.CreateAdHocSsid();
					_connectionState = ConnectionState.SettingSsid;
				break;

				case ConnectionState.SettingSsid:
					if (NdisMgr.ValsazaSsidName.Equals(_app.NdisMgr.GetSsidName()))
					{
						_app.NdisMgr.IsAdHocMode = true;
						_app.PresenceMgr.Open();

						// OK and the stopped timer keep OnClosing from calling Cancel when Close
						// runs.
						DialogResult = System.Windows.Forms.DialogResult.OK;
						_timer.Enabled = false;
						Close();
					}
					else
					{
						// Pre-increment makes the tenth failed poll, about five seconds of
						// polling, the one that gives up.
						if (++_nSsidChecks == MaxSsidChecks)
						{
							Cancel();
							System.Windows.Forms.MessageBox.Show(this, _app.ResourceMgr.GetString(@"SetAdhocSsidError"), App.Name, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
						}
					}
				break;

				default:
				break;
			}
		}

		private void UpdateStatus(string status)
		{
			_statusLabel.Text = status;
			Refresh();
		}

		private void Cancel()
		{
			// Stopping the timer first makes OnClosing, raised by Close below, skip a second
			// Cancel.
			_timer.Enabled = false;
			_app.NdisMgr.StartWirelessConfigService();
			_app.PresenceMgr.Open();

			DialogResult = System.Windows.Forms.DialogResult.Cancel;
			Close();
		}
	}
}
