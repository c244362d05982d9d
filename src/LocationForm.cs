/*
 * A modal dialog that lets the user choose a location from a room directory fetched through the
 * app's Jabber manager. On load it shows a placeholder, disables OK, subscribes to state-change
 * and directory events and requests the directory. Events that arrive off the main thread are
 * re-invoked on it through the main form's invoker. The directory reply fills the list, puts
 * "None" first and selects the previous SelectedLocation when it is listed. Closing unsubscribes
 * both handlers and, on OK, stores the chosen item.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

using Rendezvous;

namespace Valsaza
{
	public class LocationForm : System.Windows.Forms.Form
	{
		private App _app;

		/// <summary>
		/// Set by the caller before showing to preselect a room, and overwritten with the chosen
		/// item when the dialog closes with OK.
		/// </summary>
		private string _location;

		/// <summary>
		/// Created in OnLoad and removed in OnClosing, so the manager stops calling this form once
		/// it closes.
		/// </summary>
		private JabberMgr.DirectoryIQHandler _jabberDirectoryIQHandler;
		private JabberMgr.StateChangedHandler _jabberStateChangedHandler;

		private System.Windows.Forms.Button _cancelButton;
		private System.Windows.Forms.Button _okButton;
		private System.Windows.Forms.Label _descriptionLabel;
		private System.Windows.Forms.Label _locationLabel;
		private System.Windows.Forms.ComboBox _locationComboBox;

		private System.ComponentModel.Container components = null;

		public LocationForm(App app)
		{
			InitializeComponent();
			_app = app;
		}

		public string SelectedLocation
		{
			get { return _location; }
			set { _location = value; }
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this._locationComboBox = new System.Windows.Forms.ComboBox();
			this._cancelButton = new System.Windows.Forms.Button();
			this._okButton = new System.Windows.Forms.Button();
			this._descriptionLabel = new System.Windows.Forms.Label();
			this._locationLabel = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// _locationComboBox
			// 
			this._locationComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this._locationComboBox.Location = new System.Drawing.Point(56, 8);
			this._locationComboBox.Name = "_locationComboBox";
			this._locationComboBox.Size = new System.Drawing.Size(248, 21);
			this._locationComboBox.Sorted = true;
			this._locationComboBox.TabIndex = 1;
			// 
			// _cancelButton
			// 
			this._cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this._cancelButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this._cancelButton.Location = new System.Drawing.Point(224, 80);
			this._cancelButton.Name = "_cancelButton";
			this._cancelButton.TabIndex = 6;
			this._cancelButton.Text = "Cancel";
			// 
			// _okButton
			// 
			this._okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this._okButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this._okButton.Location = new System.Drawing.Point(144, 80);
			this._okButton.Name = "_okButton";
			this._okButton.TabIndex = 5;
			this._okButton.Text = "OK";
			// 
			// _descriptionLabel
			// 
			this._descriptionLabel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this._descriptionLabel.Location = new System.Drawing.Point(8, 40);
			this._descriptionLabel.Name = "_descriptionLabel";
			this._descriptionLabel.Size = new System.Drawing.Size(304, 32);
			this._descriptionLabel.TabIndex = 7;
			this._descriptionLabel.Text = "When you choose a location, you will see and be seen by other users in the same " +
				"location, even if they're not nearby.";
			// 
			// _locationLabel
			// 
			this._locationLabel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this._locationLabel.Location = new System.Drawing.Point(0, 10);
			this._locationLabel.Name = "_locationLabel";
			this._locationLabel.Size = new System.Drawing.Size(52, 16);
			this._locationLabel.TabIndex = 8;
			this._locationLabel.Text = "&Location:";
			this._locationLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// LocationForm
			// 
			this.AcceptButton = this._okButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this._cancelButton;
			this.ClientSize = new System.Drawing.Size(312, 111);
			this.Controls.Add(this._locationLabel);
			this.Controls.Add(this._descriptionLabel);
			this.Controls.Add(this._cancelButton);
			this.Controls.Add(this._okButton);
			this.Controls.Add(this._locationComboBox);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "LocationForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Location";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.OnClosing);
			this.Load += new System.EventHandler(this.OnLoad);
			this.ResumeLayout(false);
		}
		#endregion

		private void OnLoad(object sender, System.EventArgs e)
		{
			// Items.Add returns the new item's index, so the placeholder becomes selected; OK
			// stays disabled until real rooms arrive.
			_locationComboBox.SelectedIndex = _locationComboBox.Items.Add("Loading...");
			_okButton.Enabled = false;

			_jabberStateChangedHandler = new JabberMgr.StateChangedHandler(OnJabberStateChanged);
			_jabberDirectoryIQHandler = new JabberMgr.DirectoryIQHandler(OnJabberDirectoryIQ);
			_app.JabberMgr.OnStateChanged += _jabberStateChangedHandler;
			_app.JabberMgr.OnDirectoryIQ += _jabberDirectoryIQHandler;
			_app.JabberMgr.GetDirectory();
		}

		private void OnJabberStateChanged(object[] args)
		{
			// The marshalled call packs the old state in args[0] and the new state in args[1].
			OnJabberStateChanged((JabberMgr.JabberState)args[0], (JabberMgr.JabberState)args[1]);
		}

		private void OnJabberStateChanged(JabberMgr.JabberState oldState, JabberMgr.JabberState newState)
		{
			// Off the main thread, the call is replayed on it through the object[] overload, so
			// controls are only touched on the main thread.
			if (!Thread.CurrentThread.Equals(_app.MainThread)) {
				_app.MainForm.ControlInvoker.Invoke(new MethodCallInvoker(OnJabberStateChanged), new object[] { oldState, newState });
				return;
			}

			if (newState == JabberMgr.JabberState.LoggedIn) {

				// Only a fresh login re-requests the directory; the state handler is then dropped
				// so later state changes are ignored.
				if (oldState == JabberMgr.JabberState.LoggingIn) {
					_app.JabberMgr.GetDirectory();
					_app.JabberMgr.OnStateChanged -= _jabberStateChangedHandler;
				}

			} else if (newState == JabberMgr.JabberState.NotConnected) {
				this.Visible = false;
				MessageBox.Show(this, _app.ResourceMgr.GetString("LocationConnectFailedError"), App.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
				// A Cancel result makes OnClosing skip copying the selection.
				this.DialogResult = DialogResult.Cancel;
				this.Close();
			}
		}

		private void OnJabberDirectoryIQ(object[] args)
		{
			OnJabberDirectoryIQ((JabberMgr.DirectoryIQ)args[0]);
		}

		private void OnJabberDirectoryIQ(JabberMgr.DirectoryIQ iq)
		{
			if (!Thread.CurrentThread.Equals(_app.MainThread)) {
				_app.MainForm.ControlInvoker.Invoke(new MethodCallInvoker(OnJabberDirectoryIQ), new object[] { iq });
				return;
			}

			_locationComboBox.Items.Clear();
			// Sorting is on while rooms are added and off afterwards, so Insert can put "None" at
			// index 0 instead of in sorted order.
			_locationComboBox.Sorted = true;
			foreach (string room in iq.Rooms) {
				_locationComboBox.Items.Add(room);
			}
			_locationComboBox.Sorted = false;

			// Insert the "None" item at the top
			_locationComboBox.Items.Insert(0, "None");

			// For example, a SelectedLocation that is listed is reselected; null or an unlisted
			// name falls back to "None".
			if (this.SelectedLocation != null && _locationComboBox.Items.Contains(this.SelectedLocation)) {
				_locationComboBox.SelectedItem = this.SelectedLocation;
			} else {
				_locationComboBox.SelectedItem = "None";
			}

			_okButton.Enabled = true;
		}

		private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			_app.JabberMgr.OnStateChanged -= _jabberStateChangedHandler;
			_app.JabberMgr.OnDirectoryIQ -= _jabberDirectoryIQHandler;

			if (this.DialogResult == DialogResult.OK) {
				// Choosing the "None" entry stores the literal string "None".
				this.SelectedLocation = _locationComboBox.SelectedItem.ToString();
			}
		}
	}
}
