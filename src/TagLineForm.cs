/*
 * Shows a modal dialog for editing one line of text. The caller sets TagLine before showing the
 * dialog, reads it back afterwards, and Load copies the value into the text box. Enter and Esc
 * reach the OK and Cancel buttons through AcceptButton and CancelButton, whose DialogResult
 * decides in OnClosing whether the edit is kept.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Valsaza
{
	public class TagLineForm : Form
	{
		//
		// Fields
		//
		private string _tagLine;
		private System.Windows.Forms.Label _tagLineLabel;
		private System.Windows.Forms.TextBox _tagLineTextBox;
		private System.Windows.Forms.Label _descriptionLabel;
		private System.Windows.Forms.Button _okButton;
		private System.Windows.Forms.Button _cancelButton;
		private Container components = null;

		//
		// Constructors
		//
		public TagLineForm()
		{
			InitializeComponent();
		}

		//
		// Properties
		//
		public string TagLine
		{
			// A null value shows as an empty box; an OK close then stores the box's text, which is
			// never null.
			set { _tagLine = value; }
			get { return _tagLine; }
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
			this._tagLineLabel = new System.Windows.Forms.Label();
			this._tagLineTextBox = new System.Windows.Forms.TextBox();
			this._descriptionLabel = new System.Windows.Forms.Label();
			this._okButton = new System.Windows.Forms.Button();
			this._cancelButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// _tagLineLabel
			// 
			this._tagLineLabel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this._tagLineLabel.Location = new System.Drawing.Point(4, 10);
			this._tagLineLabel.Name = "_tagLineLabel";
			this._tagLineLabel.Size = new System.Drawing.Size(56, 16);
			this._tagLineLabel.TabIndex = 0;
			this._tagLineLabel.Text = "&Tag line:";
			this._tagLineLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// _tagLineTextBox
			// 
			this._tagLineTextBox.Location = new System.Drawing.Point(64, 8);
			this._tagLineTextBox.Name = "_tagLineTextBox";
			this._tagLineTextBox.Size = new System.Drawing.Size(240, 21);
			this._tagLineTextBox.TabIndex = 1;
			this._tagLineTextBox.Text = "";
			// 
			// _descriptionLabel
			// 
			this._descriptionLabel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this._descriptionLabel.Location = new System.Drawing.Point(8, 40);
			this._descriptionLabel.Name = "_descriptionLabel";
			this._descriptionLabel.Size = new System.Drawing.Size(296, 32);
			this._descriptionLabel.TabIndex = 4;
			this._descriptionLabel.Text = "Your tag line is shown to the people near you next to your name. When you change it, it is updated immediately.";
			// 
			// _okButton
			// 
			this._okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this._okButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this._okButton.Location = new System.Drawing.Point(148, 80);
			this._okButton.Name = "_okButton";
			this._okButton.TabIndex = 2;
			this._okButton.Text = "OK";
			// 
			// _cancelButton
			// 
			this._cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this._cancelButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this._cancelButton.Location = new System.Drawing.Point(229, 80);
			this._cancelButton.Name = "_cancelButton";
			this._cancelButton.TabIndex = 3;
			this._cancelButton.Text = "Cancel";
			// 
			// TagLineForm
			// 
			this.AcceptButton = this._okButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 14);
			this.CancelButton = this._cancelButton;
			this.ClientSize = new System.Drawing.Size(312, 111);
			this.Controls.Add(this._cancelButton);
			this.Controls.Add(this._okButton);
			this.Controls.Add(this._descriptionLabel);
			this.Controls.Add(this._tagLineTextBox);
			this.Controls.Add(this._tagLineLabel);
			this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "TagLineForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Tag Line";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.OnClosing);
			this.Load += new System.EventHandler(this.OnLoad);
			this.ResumeLayout(false);
		}

		private void OnLoad(object sender, EventArgs e)
		{
			// Filled only at Load, so the caller sets TagLine before showing the form.
			_tagLineTextBox.Text = _tagLine;
			// Selecting everything lets the first keystroke replace the old tag line.
			_tagLineTextBox.SelectAll();
		}

		private void OnClosing(object sender, CancelEventArgs e)
		{
			// Only an OK close writes back; any other close keeps the value set before showing.
			if (DialogResult == DialogResult.OK)
			{
				_tagLine = _tagLineTextBox.Text;
			}
		}
	}
}
