using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Valsaza
{
	public class OptionalMessageBoxForm : Form
	{
		//
		// Fields
		//
		private System.Windows.Forms.PictureBox _iconPictureBox;
		private System.Windows.Forms.Label _textLabel;
		private System.Windows.Forms.CheckBox _saveResponseCheckBox;
		private System.Windows.Forms.Button _button1;
		private System.Windows.Forms.Button _button2;
		private System.Windows.Forms.Button _button3;
		private Container components = null;

		//
		// Constructors
		//
		public OptionalMessageBoxForm(MessageBoxIcon icon, string text, MessageBoxButtons buttons)
		{
			InitializeComponent();
			Text = App.Name;

			switch (icon)
			{
				case MessageBoxIcon.Warning:
					_iconPictureBox.Image = SystemIcons.Warning.ToBitmap();
					break;
				case MessageBoxIcon.Error:
					_iconPictureBox.Image = SystemIcons.Error.ToBitmap();
					break;
				case MessageBoxIcon.Information:
					_iconPictureBox.Image = SystemIcons.Information.ToBitmap();
					break;
				case MessageBoxIcon.Question:
					_iconPictureBox.Image = SystemIcons.Question.ToBitmap();
					break;
			}

			_textLabel.Text = text;

			// The buttons fill from the right, as in a MessageBox, each returning the result it is
			// labelled with.
			DialogResult[] results;
			switch (buttons)
			{
				case MessageBoxButtons.OKCancel:
					results = new DialogResult[] { DialogResult.OK, DialogResult.Cancel };
					break;
				case MessageBoxButtons.AbortRetryIgnore:
					results = new DialogResult[] { DialogResult.Abort, DialogResult.Retry, DialogResult.Ignore };
					break;
				case MessageBoxButtons.YesNoCancel:
					results = new DialogResult[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel };
					break;
				case MessageBoxButtons.YesNo:
					results = new DialogResult[] { DialogResult.Yes, DialogResult.No };
					break;
				case MessageBoxButtons.RetryCancel:
					results = new DialogResult[] { DialogResult.Retry, DialogResult.Cancel };
					break;
				default:
					results = new DialogResult[] { DialogResult.OK };
					break;
			}

			Button[] allButtons = new Button[] { _button1, _button2, _button3 };
			int first = allButtons.Length - results.Length;
			for (int i = 0; i < allButtons.Length; i++)
			{
				if (i < first)
				{
					allButtons[i].Visible = false;
					continue;
				}

				allButtons[i].DialogResult = results[i - first];
				allButtons[i].Text = results[i - first].ToString();
				if (results[i - first] == DialogResult.Cancel)
				{
					CancelButton = allButtons[i];
				}
			}

			AcceptButton = allButtons[first];
		}

		//
		// Properties
		//

		/// <summary>
		/// Whether "Don't show this message again" was checked; read after the dialog closes.
		/// </summary>
		public bool SaveResponse
		{
			get { return _saveResponseCheckBox.Checked; }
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
			this._iconPictureBox = new System.Windows.Forms.PictureBox();
			this._textLabel = new System.Windows.Forms.Label();
			this._saveResponseCheckBox = new System.Windows.Forms.CheckBox();
			this._button1 = new System.Windows.Forms.Button();
			this._button2 = new System.Windows.Forms.Button();
			this._button3 = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// _iconPictureBox
			// 
			this._iconPictureBox.Location = new System.Drawing.Point(12, 12);
			this._iconPictureBox.Name = "_iconPictureBox";
			this._iconPictureBox.Size = new System.Drawing.Size(32, 32);
			this._iconPictureBox.TabIndex = 5;
			this._iconPictureBox.TabStop = false;
			// 
			// _textLabel
			// 
			this._textLabel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this._textLabel.Location = new System.Drawing.Point(56, 12);
			this._textLabel.Name = "_textLabel";
			this._textLabel.Size = new System.Drawing.Size(288, 80);
			this._textLabel.TabIndex = 4;
			// 
			// _saveResponseCheckBox
			// 
			this._saveResponseCheckBox.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this._saveResponseCheckBox.Location = new System.Drawing.Point(56, 98);
			this._saveResponseCheckBox.Name = "_saveResponseCheckBox";
			this._saveResponseCheckBox.Size = new System.Drawing.Size(288, 20);
			this._saveResponseCheckBox.TabIndex = 3;
			this._saveResponseCheckBox.Text = "Don\'t show this message again";
			// 
			// _button1
			// 
			this._button1.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this._button1.Location = new System.Drawing.Point(107, 128);
			this._button1.Name = "_button1";
			this._button1.TabIndex = 0;
			// 
			// _button2
			// 
			this._button2.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this._button2.Location = new System.Drawing.Point(188, 128);
			this._button2.Name = "_button2";
			this._button2.TabIndex = 1;
			// 
			// _button3
			// 
			this._button3.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this._button3.Location = new System.Drawing.Point(269, 128);
			this._button3.Name = "_button3";
			this._button3.TabIndex = 2;
			// 
			// OptionalMessageBoxForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 14);
			this.ClientSize = new System.Drawing.Size(356, 160);
			this.Controls.Add(this._button3);
			this.Controls.Add(this._button2);
			this.Controls.Add(this._button1);
			this.Controls.Add(this._saveResponseCheckBox);
			this.Controls.Add(this._textLabel);
			this.Controls.Add(this._iconPictureBox);
			this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "OptionalMessageBoxForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.ResumeLayout(false);
		}
	}
}
