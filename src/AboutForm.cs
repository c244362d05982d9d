using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Valsaza
{
	public class AboutForm : Form
	{
		//
		// Fields
		//
		private System.Windows.Forms.Label _nameLabel;
		private System.Windows.Forms.Label _versionLabel;
		private System.Windows.Forms.Button _okButton;
		private Container components = null;

		//
		// Constructors
		//
		public AboutForm(App app)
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
			this._nameLabel = new System.Windows.Forms.Label();
			this._versionLabel = new System.Windows.Forms.Label();
			this._okButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// _nameLabel
			// 
			this._nameLabel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this._nameLabel.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this._nameLabel.Location = new System.Drawing.Point(8, 12);
			this._nameLabel.Name = "_nameLabel";
			this._nameLabel.Size = new System.Drawing.Size(224, 24);
			this._nameLabel.TabIndex = 0;
			// 
			// _versionLabel
			// 
			this._versionLabel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this._versionLabel.Location = new System.Drawing.Point(8, 40);
			this._versionLabel.Name = "_versionLabel";
			this._versionLabel.Size = new System.Drawing.Size(224, 16);
			this._versionLabel.TabIndex = 1;
			// 
			// _okButton
			// 
			this._okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this._okButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this._okButton.Location = new System.Drawing.Point(157, 68);
			this._okButton.Name = "_okButton";
			this._okButton.TabIndex = 2;
			this._okButton.Text = "OK";
			// 
			// AboutForm
			// 
			this.AcceptButton = this._okButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 14);
			this.CancelButton = this._okButton;
			this.ClientSize = new System.Drawing.Size(240, 100);
			this.Controls.Add(this._okButton);
			this.Controls.Add(this._versionLabel);
			this.Controls.Add(this._nameLabel);
			this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "AboutForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Load += new System.EventHandler(this.OnLoad);
			this.ResumeLayout(false);
		}

		private void OnLoad(object sender, EventArgs e)
		{
			Text = "About " + App.Name;
			_nameLabel.Text = App.Name;
			_versionLabel.Text = "Version " + App.Version;
		}
	}
}
