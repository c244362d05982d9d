/*
 * Dialog for choosing how the user's name is shown: none, username or full name. The caller sets
 * DisplayNameType before showing it. OnLoad fills the combo box in a fixed order and selects the
 * entry matching that value. OnClosing maps the selection back to the type only on an OK close, so
 * Cancel keeps the earlier value.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace Valsaza
{
	public class DisplayNameForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Starts as None and changes only when the caller sets it or the dialog closes with OK.
		/// </summary>
		private PresenceMgr.NameType _displayNameType;
		private App _app;
		
		private System.Windows.Forms.Label _descriptionLabel;
		private System.Windows.Forms.Button _cancelButton;
		private System.Windows.Forms.Button _okButton;
		private System.Windows.Forms.ComboBox _nameComboBox;
		private System.Windows.Forms.Label _nameLabel;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public DisplayNameForm(App app) {
			InitializeComponent();
			_app = app;
			_displayNameType = PresenceMgr.NameType.None;
		}
		
		public PresenceMgr.NameType DisplayNameType {
			get { return _displayNameType; }
			set { _displayNameType = value; }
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
			_descriptionLabel = new System.Windows.Forms.Label();
			_cancelButton = new System.Windows.Forms.Button();
			_okButton = new System.Windows.Forms.Button();
			_nameLabel = new System.Windows.Forms.Label();
			_nameComboBox = new System.Windows.Forms.ComboBox();
			SuspendLayout();
			// 
			// _descriptionLabel
			// 
			_descriptionLabel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			_descriptionLabel.Location = new System.Drawing.Point(17, 40);
			_descriptionLabel.Name = "_descriptionLabel";
			_descriptionLabel.Size = new System.Drawing.Size(368, 40);
			_descriptionLabel.TabIndex = 7;
			_descriptionLabel.Text = "Your name is shown to matching users. You can remain anonymous or show other users your name or Valsaza username. When you change this setting, it is updated immediately. ";
			// 
			// _cancelButton
			// 
			_cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			_cancelButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
			_cancelButton.Location = new System.Drawing.Point(305, 88);
			_cancelButton.Name = "_cancelButton";
			_cancelButton.Size = new System.Drawing.Size(75, 24);
			_cancelButton.TabIndex = 9;
			_cancelButton.Text = "Cancel";
			// 
			// _okButton
			// 
			_okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			_okButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
			_okButton.Location = new System.Drawing.Point(221, 88);
			_okButton.Name = "_okButton";
			_okButton.Size = new System.Drawing.Size(75, 24);
			_okButton.TabIndex = 8;
			_okButton.Text = "OK";
			// 
			// _nameLabel
			// 
			_nameLabel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			_nameLabel.Location = new System.Drawing.Point(8, 11);
			_nameLabel.Name = "_nameLabel";
			_nameLabel.Size = new System.Drawing.Size(39, 16);
			_nameLabel.TabIndex = 5;
			_nameLabel.Text = "&Name:";
			_nameLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// _nameComboBox
			// 
			_nameComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			_nameComboBox.Location = new System.Drawing.Point(48, 8);
			_nameComboBox.Name = "_nameComboBox";
			_nameComboBox.Size = new System.Drawing.Size(224, 21);
			_nameComboBox.TabIndex = 10;
			// 
			// DisplayNameForm
			// 
			AcceptButton = _okButton;
			AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			CancelButton = _cancelButton;
			ClientSize = new System.Drawing.Size(386, 121);
			Controls.AddRange(new System.Windows.Forms.Control[] {
						_nameComboBox,
						_descriptionLabel,
						_cancelButton,
						_okButton,
						_nameLabel});
			FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "NameForm";
			ShowInTaskbar = false;
			StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			Text = "Name";
			Closing += new System.ComponentModel.CancelEventHandler(OnClosing);
			Load += new System.EventHandler(OnLoad);
			ResumeLayout(false);
		}

		#region Event Handlers

		private void OnClosing(object sender, CancelEventArgs e) {
			if (this.DialogResult == DialogResult.OK) {
				// Indices follow OnLoad's item order: 0 None, 1 username, 2 full name. Any other
				// index maps to None.
				if (_nameComboBox.SelectedIndex == 1) {
					_displayNameType = PresenceMgr.NameType.Username;
				} else if (_nameComboBox.SelectedIndex == 2) {
					_displayNameType = PresenceMgr.NameType.FullName;
				} else {
					_displayNameType = PresenceMgr.NameType.None;
				}
			}
		}

		private void OnLoad(object sender, EventArgs e) {
			// The order of these three items must match the index mapping in OnClosing.
			_nameComboBox.Items.Add("None");
			_nameComboBox.Items.Add(_app.SettingsMgr.Username);
			_nameComboBox.Items.Add(_app.DataMgr.FullName);
			
			// For example, a caller that set FullName sees index 2 preselected.
			if (_displayNameType == PresenceMgr.NameType.Username) {
				_nameComboBox.SelectedIndex = 1;
			} else if (_displayNameType == PresenceMgr.NameType.FullName) {
				_nameComboBox.SelectedIndex = 2;
			} else {
				_nameComboBox.SelectedIndex = 0;
			}
		}

		#endregion
	}
}
