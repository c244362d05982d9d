using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Valsaza
{
	public class ConfirmFriendsForm : Form
	{
		//
		// Fields
		//
		private IList _checkedFriends = new ArrayList();
		private IList _uncheckedFriends = new ArrayList();
		private System.Windows.Forms.Label _descriptionLabel;
		private System.Windows.Forms.CheckedListBox _friendsCheckedListBox;
		private System.Windows.Forms.Button _okButton;
		private System.Windows.Forms.Button _cancelButton;
		private Container components = null;

		//
		// Constructors
		//
		public ConfirmFriendsForm()
		{
			InitializeComponent();
		}

		//
		// Properties
		//

		/// <summary>
		/// Set before showing: the friends listed, all checked. After OK: those left checked.
		/// </summary>
		public IList CheckedFriends
		{
			set { _checkedFriends = value; }
			get { return _checkedFriends; }
		}

		/// <summary>
		/// After OK: the listed friends that were unchecked.
		/// </summary>
		public IList UncheckedFriends
		{
			get { return _uncheckedFriends; }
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
			this._descriptionLabel = new System.Windows.Forms.Label();
			this._friendsCheckedListBox = new System.Windows.Forms.CheckedListBox();
			this._okButton = new System.Windows.Forms.Button();
			this._cancelButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// _descriptionLabel
			// 
			this._descriptionLabel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this._descriptionLabel.Location = new System.Drawing.Point(8, 8);
			this._descriptionLabel.Name = "_descriptionLabel";
			this._descriptionLabel.Size = new System.Drawing.Size(264, 32);
			this._descriptionLabel.TabIndex = 0;
			this._descriptionLabel.Text = "These people listed you as a friend. Leave checked the ones you want to confirm as your friends.";
			// 
			// _friendsCheckedListBox
			// 
			this._friendsCheckedListBox.CheckOnClick = true;
			this._friendsCheckedListBox.Location = new System.Drawing.Point(8, 44);
			this._friendsCheckedListBox.Name = "_friendsCheckedListBox";
			this._friendsCheckedListBox.Size = new System.Drawing.Size(264, 132);
			this._friendsCheckedListBox.TabIndex = 1;
			// 
			// _okButton
			// 
			this._okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this._okButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this._okButton.Location = new System.Drawing.Point(116, 186);
			this._okButton.Name = "_okButton";
			this._okButton.TabIndex = 2;
			this._okButton.Text = "OK";
			// 
			// _cancelButton
			// 
			this._cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this._cancelButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this._cancelButton.Location = new System.Drawing.Point(197, 186);
			this._cancelButton.Name = "_cancelButton";
			this._cancelButton.TabIndex = 3;
			this._cancelButton.Text = "Cancel";
			// 
			// ConfirmFriendsForm
			// 
			this.AcceptButton = this._okButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 14);
			this.CancelButton = this._cancelButton;
			this.ClientSize = new System.Drawing.Size(280, 218);
			this.Controls.Add(this._cancelButton);
			this.Controls.Add(this._okButton);
			this.Controls.Add(this._friendsCheckedListBox);
			this.Controls.Add(this._descriptionLabel);
			this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ConfirmFriendsForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Confirm Friends";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.OnClosing);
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

			// Friend.ToString gives the name shown in the list.
			foreach (Friend friend in _checkedFriends)
			{
				_friendsCheckedListBox.Items.Add(friend, true);
			}
		}

		private void OnClosing(object sender, CancelEventArgs e)
		{
			// Only an OK close splits the list; any other close keeps the lists as they were.
			if (DialogResult == DialogResult.OK)
			{
				_checkedFriends = new ArrayList();
				_uncheckedFriends = new ArrayList();
				for (int i = 0; i < _friendsCheckedListBox.Items.Count; i++)
				{
					if (_friendsCheckedListBox.GetItemChecked(i))
					{
						_checkedFriends.Add(_friendsCheckedListBox.Items[i]);
					}
					else
					{
						_uncheckedFriends.Add(_friendsCheckedListBox.Items[i]);
					}
				}
			}
		}
	}
}
