/*
 * A modal dialog for editing account credentials, startup choices and popup notification toggles.
 * Callers set the public properties before showing it. OnLoad copies those values into the
 * controls, and OK copies the controls back into the fields only after ValidateForm finds the
 * username, password and server all non-empty, then closes with DialogResult.OK. Cancelling leaves
 * every field as the caller set it. The server row starts hidden behind the account link and is
 * revealed only by a debug key in the username box.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using log4net;

namespace Valsaza
{
	public class OptionsForm : Form
	{
		private static readonly ILog _logger = LogManager.GetLogger(typeof(OptionsForm));

		//
		// Fields
		//
		private string _username;
		private string _password;
		private string _server;
		private bool _runAtStartup;
		private bool _startMinimized;
		private bool _showFriendsNotifications;
		private bool _showUsersWithMatchesNotifications;
		private bool _showUsersWithoutMatchesNotifications;
		private App _app;
		private System.Windows.Forms.Label _usernameLabel;
		private System.Windows.Forms.Label _passwordLabel;
		private System.Windows.Forms.TextBox _usernameTextBox;
		private System.Windows.Forms.TextBox _passwordTextBox;
		private System.Windows.Forms.Button _okButton;
		private System.Windows.Forms.Button _cancelButton;
		private System.Windows.Forms.TextBox _serverTextBox;
		private System.Windows.Forms.Label _serverLabel;
		private System.Windows.Forms.CheckBox _runAtStartupCheckBox;
		private System.Windows.Forms.CheckBox _startMinimizedCheckBox;
		private System.Windows.Forms.CheckBox _showFriendsCheckBox;
		private System.Windows.Forms.CheckBox _showUsersWithMatchesCheckBox;
		private System.Windows.Forms.CheckBox _showUsersWithoutMatchesCheckBox;
		private GroupBox _accountGroupBox;
		private GroupBox _startupGroupBox;
		private Button _helpButton;
		private LinkLabel _accountLinkLabel;
		private GroupBox _popupNotificationsGroupBox;
		private Container components = null;

		//
		// Constructors
		//
		public OptionsForm(App app)
		{
			// The help, account-link and debug-key handlers use _app, but InitializeComponent only
			// wires them up, so assigning _app afterwards is early enough.
			InitializeComponent();
			_app = app;
		}

		//
		// Properties
		//
		public string Username
		{
			set { _username = value; }
			get { return _username; }
		}

		public string Password
		{
			set { _password = value; }
			get { return _password; }
		}

		public string Server
		{
			set { _server = value; }
			get { return _server; }
		}

		public bool RunAtStartup
		{
			set { _runAtStartup = value; }
			get { return _runAtStartup; }
		}

		public bool StartMinimized
		{
			set { _startMinimized = value; }
			get { return _startMinimized; }
		}

		public bool ShowFriendsNotifications
		{
			set { _showFriendsNotifications = value; }
			get { return _showFriendsNotifications; }
		}

		public bool ShowUsersWithMatchesNotifications
		{
			set { _showUsersWithMatchesNotifications = value; }
			get { return _showUsersWithMatchesNotifications; }
		}

		public bool ShowUsersWithoutMatchesNotifications
		{
			set { _showUsersWithoutMatchesNotifications = value; }
			get { return _showUsersWithoutMatchesNotifications; }
		}

		/// <summary>
		/// This property is write-only and changes just the caption; the button still closes the
		/// dialog with DialogResult.Cancel.
		/// </summary>
		public string CancelButtonText
		{
			set { _cancelButton.Text = value; }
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

		/// <summary>
		/// The boxes are checked in tab order, and focus moves to the first empty one. On failure
		/// OK gives no message and leaves the dialog open.
		/// </summary>
		private bool ValidateForm()
		{
			if (_usernameTextBox.Text.Length == 0)
			{
				_usernameTextBox.Focus();
				return false;
			}

			if (_passwordTextBox.Text.Length == 0)
			{
				_passwordTextBox.Focus();
				return false;
			}

			if (_serverTextBox.Text.Length == 0)
			{
				_serverTextBox.Focus();
				return false;
			}

			return true;
		}

		//
		// Windows generated
		//
		private void InitializeComponent()
		{
			this._usernameLabel = new System.Windows.Forms.Label();
			this._passwordLabel = new System.Windows.Forms.Label();
			this._usernameTextBox = new System.Windows.Forms.TextBox();
			this._passwordTextBox = new System.Windows.Forms.TextBox();
			this._okButton = new System.Windows.Forms.Button();
			this._cancelButton = new System.Windows.Forms.Button();
			this._serverTextBox = new System.Windows.Forms.TextBox();
			this._serverLabel = new System.Windows.Forms.Label();
			this._runAtStartupCheckBox = new System.Windows.Forms.CheckBox();
			this._startMinimizedCheckBox = new System.Windows.Forms.CheckBox();
			this._showFriendsCheckBox = new System.Windows.Forms.CheckBox();
			this._showUsersWithMatchesCheckBox = new System.Windows.Forms.CheckBox();
			this._showUsersWithoutMatchesCheckBox = new System.Windows.Forms.CheckBox();
			this._accountGroupBox = new System.Windows.Forms.GroupBox();
			this._accountLinkLabel = new System.Windows.Forms.LinkLabel();
			this._startupGroupBox = new System.Windows.Forms.GroupBox();
			this._popupNotificationsGroupBox = new System.Windows.Forms.GroupBox();
			this._helpButton = new System.Windows.Forms.Button();
			this._accountGroupBox.SuspendLayout();
			this._startupGroupBox.SuspendLayout();
			this._popupNotificationsGroupBox.SuspendLayout();
			this.SuspendLayout();
			// 
			// _usernameLabel
			// 
			this._usernameLabel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this._usernameLabel.Location = new System.Drawing.Point(8, 16);
			this._usernameLabel.Name = "_usernameLabel";
			this._usernameLabel.Size = new System.Drawing.Size(60, 21);
			this._usernameLabel.TabIndex = 0;
			this._usernameLabel.Text = "Username:";
			this._usernameLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// _passwordLabel
			// 
			this._passwordLabel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this._passwordLabel.Location = new System.Drawing.Point(8, 42);
			this._passwordLabel.Name = "_passwordLabel";
			this._passwordLabel.Size = new System.Drawing.Size(60, 21);
			this._passwordLabel.TabIndex = 2;
			this._passwordLabel.Text = "Password:";
			this._passwordLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// _usernameTextBox
			// 
			this._usernameTextBox.Location = new System.Drawing.Point(72, 16);
			this._usernameTextBox.Name = "_usernameTextBox";
			this._usernameTextBox.Size = new System.Drawing.Size(160, 21);
			this._usernameTextBox.TabIndex = 1;
			this._usernameTextBox.Text = "";
			this._usernameTextBox.KeyDown += new System.Windows.Forms.KeyEventHandler(this.OnUsernameTextBoxKeyDown);
			// 
			// _passwordTextBox
			// 
			this._passwordTextBox.Font = new System.Drawing.Font("Symbol", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(2)));
			this._passwordTextBox.Location = new System.Drawing.Point(72, 42);
			this._passwordTextBox.Name = "_passwordTextBox";
			this._passwordTextBox.PasswordChar = '·';
			this._passwordTextBox.Size = new System.Drawing.Size(160, 21);
			this._passwordTextBox.TabIndex = 3;
			this._passwordTextBox.Text = "";
			// 
			// _okButton
			// 
			this._okButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this._okButton.Location = new System.Drawing.Point(8, 260);
			this._okButton.Name = "_okButton";
			this._okButton.TabIndex = 3;
			this._okButton.Text = "OK";
			this._okButton.Click += new System.EventHandler(this.OnOKButtonClick);
			// 
			// _cancelButton
			// 
			this._cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this._cancelButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this._cancelButton.Location = new System.Drawing.Point(92, 260);
			this._cancelButton.Name = "_cancelButton";
			this._cancelButton.TabIndex = 4;
			this._cancelButton.Text = "Cancel";
			// 
			// _serverTextBox
			// 
			this._serverTextBox.Location = new System.Drawing.Point(72, 68);
			this._serverTextBox.Name = "_serverTextBox";
			this._serverTextBox.Size = new System.Drawing.Size(160, 21);
			this._serverTextBox.TabIndex = 5;
			this._serverTextBox.Text = "";
			this._serverTextBox.Visible = false;
			this._serverTextBox.TextChanged += new System.EventHandler(this.OnServerTextBoxTextChanged);
			// 
			// _serverLabel
			// 
			this._serverLabel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this._serverLabel.Location = new System.Drawing.Point(8, 68);
			this._serverLabel.Name = "_serverLabel";
			this._serverLabel.Size = new System.Drawing.Size(60, 21);
			this._serverLabel.TabIndex = 4;
			this._serverLabel.Text = "Server:";
			this._serverLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			this._serverLabel.Visible = false;
			// 
			// _runAtStartupCheckBox
			// 
			this._runAtStartupCheckBox.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this._runAtStartupCheckBox.Location = new System.Drawing.Point(12, 18);
			this._runAtStartupCheckBox.Name = "_runAtStartupCheckBox";
			this._runAtStartupCheckBox.Size = new System.Drawing.Size(190, 20);
			this._runAtStartupCheckBox.TabIndex = 0;
			this._runAtStartupCheckBox.Text = "Start Valsaza when Windows starts";
			// 
			// _startMinimizedCheckBox
			// 
			this._startMinimizedCheckBox.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this._startMinimizedCheckBox.Location = new System.Drawing.Point(226, 17);
			this._startMinimizedCheckBox.Name = "_startMinimizedCheckBox";
			this._startMinimizedCheckBox.Size = new System.Drawing.Size(100, 20);
			this._startMinimizedCheckBox.TabIndex = 1;
			this._startMinimizedCheckBox.Text = "Start minimized";
			this._startMinimizedCheckBox.Visible = false;
			// 
			// _showFriendsCheckBox
			// 
			this._showFriendsCheckBox.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this._showFriendsCheckBox.Location = new System.Drawing.Point(12, 16);
			this._showFriendsCheckBox.Name = "_showFriendsCheckBox";
			this._showFriendsCheckBox.Size = new System.Drawing.Size(85, 20);
			this._showFriendsCheckBox.TabIndex = 0;
			this._showFriendsCheckBox.Text = "Show &friends";
			// 
			// _showUsersWithMatchesCheckBox
			// 
			this._showUsersWithMatchesCheckBox.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this._showUsersWithMatchesCheckBox.Location = new System.Drawing.Point(12, 36);
			this._showUsersWithMatchesCheckBox.Name = "_showUsersWithMatchesCheckBox";
			this._showUsersWithMatchesCheckBox.Size = new System.Drawing.Size(160, 20);
			this._showUsersWithMatchesCheckBox.TabIndex = 1;
			this._showUsersWithMatchesCheckBox.Text = "Show people with similarities";
			// 
			// _showUsersWithoutMatchesCheckBox
			// 
			this._showUsersWithoutMatchesCheckBox.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this._showUsersWithoutMatchesCheckBox.Location = new System.Drawing.Point(12, 56);
			this._showUsersWithoutMatchesCheckBox.Name = "_showUsersWithoutMatchesCheckBox";
			this._showUsersWithoutMatchesCheckBox.Size = new System.Drawing.Size(175, 20);
			this._showUsersWithoutMatchesCheckBox.TabIndex = 2;
			this._showUsersWithoutMatchesCheckBox.Text = "Show people without similarities";
			// 
			// _accountGroupBox
			// 
			this._accountGroupBox.Controls.Add(this._accountLinkLabel);
			this._accountGroupBox.Controls.Add(this._serverTextBox);
			this._accountGroupBox.Controls.Add(this._usernameLabel);
			this._accountGroupBox.Controls.Add(this._passwordLabel);
			this._accountGroupBox.Controls.Add(this._usernameTextBox);
			this._accountGroupBox.Controls.Add(this._passwordTextBox);
			this._accountGroupBox.Controls.Add(this._serverLabel);
			this._accountGroupBox.Location = new System.Drawing.Point(8, 8);
			this._accountGroupBox.Name = "_accountGroupBox";
			this._accountGroupBox.Size = new System.Drawing.Size(244, 98);
			this._accountGroupBox.TabIndex = 0;
			this._accountGroupBox.TabStop = false;
			this._accountGroupBox.Text = "Account";
			// 
			// _accountLinkLabel
			// 
			this._accountLinkLabel.Location = new System.Drawing.Point(6, 72);
			this._accountLinkLabel.Name = "_accountLinkLabel";
			this._accountLinkLabel.Size = new System.Drawing.Size(234, 18);
			this._accountLinkLabel.TabIndex = 6;
			this._accountLinkLabel.TabStop = true;
			this._accountLinkLabel.Text = "Don\'t have a Valsaza account yet?  Click here.";
			this._accountLinkLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.OnAccountLinkLabelLinkClicked);
			// 
			// _startupGroupBox
			// 
			this._startupGroupBox.Controls.Add(this._runAtStartupCheckBox);
			this._startupGroupBox.Controls.Add(this._startMinimizedCheckBox);
			this._startupGroupBox.Location = new System.Drawing.Point(8, 114);
			this._startupGroupBox.Name = "_startupGroupBox";
			this._startupGroupBox.Size = new System.Drawing.Size(244, 44);
			this._startupGroupBox.TabIndex = 1;
			this._startupGroupBox.TabStop = false;
			this._startupGroupBox.Text = "Startup";
			// 
			// _popupNotificationsGroupBox
			// 
			this._popupNotificationsGroupBox.Controls.Add(this._showUsersWithoutMatchesCheckBox);
			this._popupNotificationsGroupBox.Controls.Add(this._showFriendsCheckBox);
			this._popupNotificationsGroupBox.Controls.Add(this._showUsersWithMatchesCheckBox);
			this._popupNotificationsGroupBox.Location = new System.Drawing.Point(8, 166);
			this._popupNotificationsGroupBox.Name = "_popupNotificationsGroupBox";
			this._popupNotificationsGroupBox.Size = new System.Drawing.Size(244, 82);
			this._popupNotificationsGroupBox.TabIndex = 2;
			this._popupNotificationsGroupBox.TabStop = false;
			this._popupNotificationsGroupBox.Text = "Popup Notifications";
			// 
			// _helpButton
			// 
			this._helpButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this._helpButton.Location = new System.Drawing.Point(176, 260);
			this._helpButton.Name = "_helpButton";
			this._helpButton.TabIndex = 5;
			this._helpButton.Text = "Help";
			this._helpButton.Click += new System.EventHandler(this.OnHelpButtonClick);
			// 
			// OptionsForm
			// 
			this.AcceptButton = this._okButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 14);
			this.CancelButton = this._cancelButton;
			this.ClientSize = new System.Drawing.Size(258, 291);
			this.Controls.Add(this._helpButton);
			this.Controls.Add(this._popupNotificationsGroupBox);
			this.Controls.Add(this._startupGroupBox);
			this.Controls.Add(this._cancelButton);
			this.Controls.Add(this._okButton);
			this.Controls.Add(this._accountGroupBox);
			this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "OptionsForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Valsaza Options";
			this.Load += new System.EventHandler(this.OnLoad);
			this._accountGroupBox.ResumeLayout(false);
			this._startupGroupBox.ResumeLayout(false);
			this._popupNotificationsGroupBox.ResumeLayout(false);
			this.ResumeLayout(false);
		}

		private void OnLoad(object sender, EventArgs e)
		{
			// CenterParent has nothing to center on without a visible owner, so the form centers
			// on the screen instead.
			if (Owner == null || !Owner.Visible)
			{
				CenterToScreen();
			}

			// This fires only when exactly Ctrl and Shift are held as the form loads; adding Alt,
			// for example, does not match.
			if (Control.ModifierKeys == (Keys.Control | Keys.Shift))
			{
				this._serverTextBox.ReadOnly = false;
			}

			_usernameTextBox.Text = _username;
			_passwordTextBox.Text = _password;
			_serverTextBox.Text = _server;
			OnServerTextBoxTextChanged(_serverTextBox, EventArgs.Empty);
			_runAtStartupCheckBox.Checked = _runAtStartup;
			_startMinimizedCheckBox.Checked = _startMinimized;
			_showFriendsCheckBox.Checked = _showFriendsNotifications;
			_showUsersWithMatchesCheckBox.Checked = _showUsersWithMatchesNotifications;
			_showUsersWithoutMatchesCheckBox.Checked = _showUsersWithoutMatchesNotifications;
		}

		private void OnHelpButtonClick(object sender, EventArgs e)
		{
			_app.ShowHelp(this);
		}

		private void OnAccountLinkLabelLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			try
			{
				// The host comes from the settings manager's web server, so changing that setting
				// changes where the sign-up page opens.
				string url = "https://" + _app.SettingsMgr.WebServer + "/web-site/NewAccountDownloaded.vm";
				Process.Start(url);
			}
			catch (Win32Exception ex)
			{
				// A Win32Exception here means no browser could be started. It is logged at debug
				// level and the user sees the localized BrowserLaunchError text.
				_logger.Debug(new ExceptionInfo(ex));
				MessageBox.Show(this, _app.ResourceMgr.GetString("BrowserLaunchError"), App.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		private void OnOKButtonClick(object sender, EventArgs e)
		{
			// Every field is written in this block only, so the properties keep the caller's
			// values unless validation passes.
			if (ValidateForm())
			{
				_username = _usernameTextBox.Text;
				_password = _passwordTextBox.Text;
				_server = _serverTextBox.Text;
				_runAtStartup = _runAtStartupCheckBox.Checked;
				_startMinimized = _startMinimizedCheckBox.Checked;
				_showFriendsNotifications = _showFriendsCheckBox.Checked;
				_showUsersWithMatchesNotifications = _showUsersWithMatchesCheckBox.Checked;
				_showUsersWithoutMatchesNotifications = _showUsersWithoutMatchesCheckBox.Checked;
				DialogResult = DialogResult.OK;
				Close();
			}
		}

		private void OnUsernameTextBoxKeyDown(object sender, KeyEventArgs e)
		{
			// In debug mode Ctrl+S swaps the account link for the server label and box, which
			// share the same row. Setting Handled keeps the keystroke from reaching the text box.
			if (_app.IsDebug && e.Control && e.KeyCode == Keys.S)
			{
				_accountLinkLabel.Visible = false;
				_serverLabel.Visible = true;
				_serverTextBox.Visible = true;
				e.Handled = true;
			}
		}

		/// <summary>
		/// Refills an emptied server box with the default server and selects it, so typing replaces
		/// it. OnLoad calls it too, since a null or empty server left in the empty box fires no
		/// change.
		/// </summary>
		private void OnServerTextBoxTextChanged(object sender, EventArgs e)
		{
			if (_serverTextBox.Text.Length == 0)
			{
				_serverTextBox.Text = SettingsMgr.DefaultSyncServer;
				_serverTextBox.SelectAll();
			}
		}
	}
}
