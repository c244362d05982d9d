using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Valsaza
{
	public class SyncForm : Form
	{
		//
		// Fields
		//
		private App _app;
		private SyncMgr.ProgressHandler _syncProgressHandler;
		private bool _isSyncDone;
		private System.Windows.Forms.Label _statusLabel;
		private System.Windows.Forms.Button _cancelButton;
		private Container components = null;

		//
		// Constructors
		//
		public SyncForm(App app)
		{
			InitializeComponent();
			_app = app;
		}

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

		//
		// Windows generated
		//
		private void InitializeComponent()
		{
			this._statusLabel = new System.Windows.Forms.Label();
			this._cancelButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// _statusLabel
			// 
			this._statusLabel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this._statusLabel.Location = new System.Drawing.Point(8, 12);
			this._statusLabel.Name = "_statusLabel";
			this._statusLabel.Size = new System.Drawing.Size(280, 44);
			this._statusLabel.TabIndex = 0;
			this._statusLabel.Text = "Connecting.";
			// 
			// _cancelButton
			// 
			this._cancelButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this._cancelButton.Location = new System.Drawing.Point(213, 64);
			this._cancelButton.Name = "_cancelButton";
			this._cancelButton.TabIndex = 1;
			this._cancelButton.Text = "Cancel";
			this._cancelButton.Click += new System.EventHandler(this.OnCancelButtonClick);
			// 
			// SyncForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 14);
			this.ClientSize = new System.Drawing.Size(296, 96);
			this.Controls.Add(this._cancelButton);
			this.Controls.Add(this._statusLabel);
			this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SyncForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Valsaza Sync";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.OnFormClosing);
			this.Closed += new System.EventHandler(this.OnClosed);
			this.Load += new System.EventHandler(this.OnLoad);
			this.ResumeLayout(false);
		}

		private void OnLoad(object sender, EventArgs e)
		{
			// CenterParent has nothing to center on without a visible owner.
			if (Owner == null || !Owner.Visible)
			{
				CenterToScreen();
			}

			// App's handler was subscribed first, so on success it installs the new data folder
			// before this form hears of it and closes.
			_syncProgressHandler = new SyncMgr.ProgressHandler(OnSyncProgress);
			SyncMgr.OnProgress += _syncProgressHandler;
			_app.SyncMgr.Sync(SyncMgr.SyncType.Data);
		}

		private void OnSyncProgress(object[] args)
		{
			OnSyncProgress((SyncMgr.SyncType)args[0], (SyncMgr.SyncState)args[1], (string)args[2]);
		}

		private void OnSyncProgress(SyncMgr.SyncType syncType, SyncMgr.SyncState syncState, string status)
		{
			// Progress comes on the sync thread; the same invoker as App's handler keeps the order.
			if (Thread.CurrentThread != _app.MainThread)
			{
				_app.MainForm.ControlInvoker.Invoke(new MethodCallInvoker(OnSyncProgress), new object[] { syncType, syncState, status });
				return;
			}

			// A status check of the background timer is not this dialog's sync. App's handler may
			// already have ended the program (Application.Exit disposes this form).
			if (syncType != SyncMgr.SyncType.Data || _isSyncDone || IsDisposed)
			{
				return;
			}

			_statusLabel.Text = status;

			if (syncState == SyncMgr.SyncState.SyncSucceeded)
			{
				_isSyncDone = true;
				DialogResult = DialogResult.OK;
				Close();
			}
			else if (syncState == SyncMgr.SyncState.SyncFailed)
			{
				// The failure text stays up; the button now closes the dialog with Cancel.
				_isSyncDone = true;
				_cancelButton.Text = "Close";
				_cancelButton.Enabled = true;
				_cancelButton.Focus();
			}
		}

		/// <summary>
		/// While the sync runs, Cancel only asks SyncMgr to stop: the dialog waits for the sync's
		/// end, since a sync that finishes anyway has had its data installed by App.
		/// </summary>
		private void OnCancelButtonClick(object sender, EventArgs e)
		{
			if (_isSyncDone)
			{
				DialogResult = DialogResult.Cancel;
				Close();
			}
			else
			{
				_cancelButton.Enabled = false;
				_app.SyncMgr.CancelSync();
			}
		}

		private void OnFormClosing(object sender, FormClosingEventArgs e)
		{
			// A user's close (Alt+F4) while syncing counts as Cancel; Application.Exit still closes.
			if (!_isSyncDone && e.CloseReason == CloseReason.UserClosing)
			{
				e.Cancel = true;
				OnCancelButtonClick(sender, e);
			}
		}

		private void OnClosed(object sender, EventArgs e)
		{
			SyncMgr.OnProgress -= _syncProgressHandler;
		}
	}
}
