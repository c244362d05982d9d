using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Valsaza
{
	public class SplashForm : Form
	{
		//
		// Fields
		//
		private System.Windows.Forms.Panel _borderPanel;
		private System.Windows.Forms.Label _nameLabel;
		private System.Windows.Forms.Label _versionLabel;
		private System.Windows.Forms.Timer _closeTimer;
		private IContainer components;

		//
		// Constructors
		//
		public SplashForm()
		{
			InitializeComponent();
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
			this.components = new System.ComponentModel.Container();
			this._borderPanel = new System.Windows.Forms.Panel();
			this._nameLabel = new System.Windows.Forms.Label();
			this._versionLabel = new System.Windows.Forms.Label();
			this._closeTimer = new System.Windows.Forms.Timer(this.components);
			this._borderPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// _borderPanel
			// 
			this._borderPanel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this._borderPanel.Controls.Add(this._nameLabel);
			this._borderPanel.Controls.Add(this._versionLabel);
			this._borderPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this._borderPanel.Name = "_borderPanel";
			this._borderPanel.TabIndex = 0;
			// 
			// _nameLabel
			// 
			this._nameLabel.Font = new System.Drawing.Font("Tahoma", 20F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this._nameLabel.Location = new System.Drawing.Point(8, 24);
			this._nameLabel.Name = "_nameLabel";
			this._nameLabel.Size = new System.Drawing.Size(282, 40);
			this._nameLabel.TabIndex = 0;
			this._nameLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// _versionLabel
			// 
			this._versionLabel.Location = new System.Drawing.Point(8, 72);
			this._versionLabel.Name = "_versionLabel";
			this._versionLabel.Size = new System.Drawing.Size(282, 16);
			this._versionLabel.TabIndex = 1;
			this._versionLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// _closeTimer
			// 
			this._closeTimer.Interval = 3000;
			this._closeTimer.Tick += new System.EventHandler(this.OnCloseTimerTick);
			// 
			// SplashForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 14);
			this.BackColor = System.Drawing.Color.White;
			this.ClientSize = new System.Drawing.Size(300, 120);
			this.Controls.Add(this._borderPanel);
			this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.Name = "SplashForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.TopMost = true;
			this.Load += new System.EventHandler(this.OnLoad);
			this._borderPanel.ResumeLayout(false);
			this.ResumeLayout(false);
		}

		private void OnLoad(object sender, EventArgs e)
		{
			_nameLabel.Text = App.Name;
			_versionLabel.Text = "Version " + App.Version;
			Text = App.Name;

			// App.Run shows the splash with Show() and never closes it; the timer ticks in
			// whichever message loop runs next on this thread (a first-run dialog or the main one).
			_closeTimer.Enabled = true;
		}

		private void OnCloseTimerTick(object sender, EventArgs e)
		{
			// Mono ignores Close while a modal dialog (first-run Options) keeps this form disabled;
			// hidden, the form is then disposed with App.
			_closeTimer.Enabled = false;
			Hide();
			Close();
		}
	}
}
