using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace Valsaza
{
	public class UserPictureForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.PictureBox _pictureBox;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// The form takes the picture's size here, since ChatForm reads Width and Height to place
		/// it before showing.
		/// </summary>
		public UserPictureForm(User user, Bitmap picture) {
			InitializeComponent();
			_pictureBox.Image = picture;
			ClientSize = picture.Size;
			Text = user.FullName.Length != 0 ? user.FullName : "Match";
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
			SuspendLayout();
			// 
			// _pictureBox
			// 
			_pictureBox.Cursor = System.Windows.Forms.Cursors.Hand;
			_pictureBox.Dock = System.Windows.Forms.DockStyle.Fill;
			_pictureBox.Location = new System.Drawing.Point(0, 0);
			_pictureBox.Name = "_pictureBox";
			// Centred, in case the window is wider than the picture to fit its title.
			_pictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
			_pictureBox.Size = new System.Drawing.Size(96, 96);
			_pictureBox.TabIndex = 0;
			_pictureBox.TabStop = false;
			_pictureBox.Click += new System.EventHandler(OnPictureBoxClick);
			// 
			// UserPictureForm
			// 
			ClientSize = new System.Drawing.Size(96, 96);
			Controls.AddRange(new System.Windows.Forms.Control[] {
						_pictureBox});
			Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			KeyPreview = true;
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "UserPictureForm";
			ShowInTaskbar = false;
			// ChatForm sets Location, centring the form on the picture it clicked.
			StartPosition = System.Windows.Forms.FormStartPosition.Manual;
			Text = "Picture";
			KeyDown += new System.Windows.Forms.KeyEventHandler(OnKeyDown);
			ResumeLayout(false);
		}

		#region Event Handlers

		private void OnKeyDown(object sender, KeyEventArgs e) {
			if (e.KeyCode == Keys.Escape) {
				Close();
			}
		}

		private void OnPictureBoxClick(object sender, EventArgs e) {
			Close();
		}

		#endregion
	}
}
