using System;
using System.Drawing;
using System.Threading;

namespace Valsaza
{
	public class ChatConnectForm : System.Windows.Forms.Form
	{
		private Thread _connectThread;
		private System.Windows.Forms.Timer _timer;
		private System.Windows.Forms.Button _cancelButton;
		private System.Windows.Forms.Label _statusLabel;

		public ChatConnectForm(Thread connectThread)
		{
			InitializeComponent();
			_connectThread = connectThread;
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
			this._cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this._cancelButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this._cancelButton.Location = new System.Drawing.Point(144, 48);
			this._cancelButton.Name = "_cancelButton";
			this._cancelButton.TabIndex = 0;
			this._cancelButton.Text = "Cancel";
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
			this._timer.Interval = 250;
			this._timer.Tick += new System.EventHandler(this.OnTimerTick);
			//
			// ChatConnectForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this._cancelButton;
			this.ClientSize = new System.Drawing.Size(226, 77);
			this.Controls.Add(this._statusLabel);
			this.Controls.Add(this._cancelButton);
			this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ChatConnectForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Chat";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.OnClosing);
			this.Load += new System.EventHandler(this.OnLoad);
			this.ResumeLayout(false);

		}
		#endregion

		private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			_timer.Enabled = false;
			// Cancel, Escape or the close box give up the connection. ChatForm.ConnectThread
			// expects this abort: it does not log a ThreadAbortException.
			if (DialogResult != System.Windows.Forms.DialogResult.OK)
			{
				_connectThread.Abort();
			}
		}

		private void OnLoad(object sender, System.EventArgs e)
		{
			_timer.Enabled = true;
		}

		private void OnTimerTick(object sender, System.EventArgs e)
		{
			// The connect thread ends on success and on failure alike; ChatForm reads which from
			// its socket, so OK here only means the wait is over.
			if (!_connectThread.IsAlive)
			{
				_timer.Enabled = false;
				DialogResult = System.Windows.Forms.DialogResult.OK;
			}
		}
	}
}
