using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace Valsaza
{
	public class ConfirmPictureForm : System.Windows.Forms.Form
	{
		private App _app;

		private System.Windows.Forms.PictureBox _pictureBox;
		private System.Windows.Forms.Label _questionLabel;
		private System.Windows.Forms.Button _okButton;
		private System.Windows.Forms.Button _cancelButton;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public ConfirmPictureForm(App app) {
			InitializeComponent();
			_app = app;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent() {
			_pictureBox = new System.Windows.Forms.PictureBox();
			_questionLabel = new System.Windows.Forms.Label();
			_okButton = new System.Windows.Forms.Button();
			_cancelButton = new System.Windows.Forms.Button();
			SuspendLayout();
			// 
			// _pictureBox
			// 
			_pictureBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			_pictureBox.Location = new System.Drawing.Point(8, 8);
			_pictureBox.Name = "_pictureBox";
			_pictureBox.Size = new System.Drawing.Size(98, 98);
			_pictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
			_pictureBox.TabIndex = 0;
			_pictureBox.TabStop = false;
			// 
			// _questionLabel
			// 
			_questionLabel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			_questionLabel.Location = new System.Drawing.Point(116, 8);
			_questionLabel.Name = "_questionLabel";
			_questionLabel.Size = new System.Drawing.Size(160, 64);
			_questionLabel.TabIndex = 1;
			_questionLabel.Text = "Do you want to send your picture to this user?";
			// 
			// _okButton
			// 
			_okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			_okButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
			_okButton.Location = new System.Drawing.Point(116, 82);
			_okButton.Name = "_okButton";
			_okButton.Size = new System.Drawing.Size(75, 24);
			_okButton.TabIndex = 2;
			_okButton.Text = "OK";
			// 
			// _cancelButton
			// 
			_cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			_cancelButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
			_cancelButton.Location = new System.Drawing.Point(200, 82);
			_cancelButton.Name = "_cancelButton";
			_cancelButton.Size = new System.Drawing.Size(75, 24);
			_cancelButton.TabIndex = 3;
			_cancelButton.Text = "Cancel";
			// 
			// ConfirmPictureForm
			// 
			AcceptButton = _okButton;
			AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			CancelButton = _cancelButton;
			ClientSize = new System.Drawing.Size(284, 114);
			Controls.AddRange(new System.Windows.Forms.Control[] {
						_pictureBox,
						_questionLabel,
						_okButton,
						_cancelButton});
			Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "ConfirmPictureForm";
			ShowInTaskbar = false;
			StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			Text = "Send Picture";
			Load += new System.EventHandler(OnLoad);
			ResumeLayout(false);
		}

		#region Event Handlers

		private void OnLoad(object sender, EventArgs e) {
			_pictureBox.Image = _app.DataMgr.Picture;
		}

		#endregion
	}
}
