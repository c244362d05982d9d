// Stand-in for the HTML editor control that wraps IE's HTML engine (MSHTML) on Windows: that
// engine is not here and is not rebuilt. This control only shows the text of the page, a line
// for each block element, in a read-only box; the engine's settings are kept and do nothing.
using System;
using System.Drawing;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Valsaza.Html {
	public class HtmlEditor : Control {
		private static readonly Regex HiddenRegex = new Regex(@"<!--.*?-->|<(style|script)\b.*?</\1\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
		private static readonly Regex TokenRegex = new Regex(@"<(/?)(\w+)[^>]*>|[^<]+", RegexOptions.Singleline);
		private static readonly Regex BlockTagRegex = new Regex(@"^(p|div|br|tr|li|h[1-6]|table)$", RegexOptions.IgnoreCase);
		private static readonly Regex SpaceRegex = new Regex(@"\s+");

		private bool _absolutePositioningEnabled;
		private bool _allowInPlaceNavigation;
		private bool _border3d;
		private bool _bordersVisible;
		private bool _designModeEnabled;
		private bool _flatScrollBars;
		private bool _multipleSelectionEnabled;
		private bool _scriptEnabled;
		private object _scriptObject;
		private bool _scrollBarsEnabled;

		private TextBox _textBox;

		public HtmlEditor() {
			InitializeComponent();
		}

		public bool AbsolutePositioningEnabled {
			get { return _absolutePositioningEnabled; }
			set { _absolutePositioningEnabled = value; }
		}

		public bool AllowInPlaceNavigation {
			get { return _allowInPlaceNavigation; }
			set { _allowInPlaceNavigation = value; }
		}

		public bool Border3d {
			get { return _border3d; }
			set { _border3d = value; }
		}

		public bool BordersVisible {
			get { return _bordersVisible; }
			set { _bordersVisible = value; }
		}

		public bool DesignModeEnabled {
			get { return _designModeEnabled; }
			set { _designModeEnabled = value; }
		}

		public bool FlatScrollBars {
			get { return _flatScrollBars; }
			set { _flatScrollBars = value; }
		}

		public bool MultipleSelectionEnabled {
			get { return _multipleSelectionEnabled; }
			set { _multipleSelectionEnabled = value; }
		}

		public bool ScriptEnabled {
			get { return _scriptEnabled; }
			set { _scriptEnabled = value; }
		}

		public object ScriptObject {
			get { return _scriptObject; }
			set { _scriptObject = value; }
		}

		public bool ScrollBarsEnabled {
			get { return _scrollBarsEnabled; }
			set { _scrollBarsEnabled = value; }
		}

		/// <summary>
		/// Shows the page's text. Each block element (p, div, br, tr, li, h1-h6, table) starts a
		/// new line; an empty one, like UserInfoForm's spacer divs, or a br on a line of its own
		/// gives a blank line. Style, script and comments are left out, and runs of white space
		/// become one space, as a browser shows them.
		/// </summary>
		public void LoadHtml(string html) {
			StringBuilder text = new StringBuilder();
			StringBuilder line = new StringBuilder();
			bool isBlockOpen = false;

			foreach (Match m in TokenRegex.Matches(HiddenRegex.Replace(html, ""))) {
				if (!m.Groups[2].Success) {
					line.Append(WebUtility.HtmlDecode(SpaceRegex.Replace(m.Value, " ")));
					continue;
				}
				if (!BlockTagRegex.IsMatch(m.Groups[2].Value)) {
					continue;
				}
				bool isBr = m.Groups[2].Value.ToLower() == "br";
				bool isClose = m.Groups[1].Value.Length != 0;
				string lineText = line.ToString().Trim();
				if (lineText.Length != 0 || isBr || (isClose && isBlockOpen)) {
					text.Append(lineText + "\r\n");
				}
				line.Length = 0;
				isBlockOpen = !isClose && !isBr;
			}
			text.Append(line.ToString().Trim());

			_textBox.Text = text.ToString().Trim();
		}

		/// <summary>
		/// Mono gives the multi-line box one line's height when its window is made, after the
		/// dock layout has run; laying out again once the windows exist makes it fill the control.
		/// </summary>
		protected override void OnCreateControl() {
			base.OnCreateControl();
			PerformLayout();
		}

		private void InitializeComponent() {
			_textBox = new TextBox();
			SuspendLayout();
			// 
			// _textBox
			// 
			_textBox.Multiline = true;
			_textBox.BackColor = SystemColors.Window;
			_textBox.BorderStyle = BorderStyle.None;
			_textBox.Dock = DockStyle.Fill;
			_textBox.Name = "_textBox";
			_textBox.ReadOnly = true;
			_textBox.ScrollBars = ScrollBars.Vertical;
			_textBox.TabStop = false;
			// 
			// HtmlEditor
			// 
			Controls.Add(_textBox);
			Font = new Font("Tahoma", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((Byte)(0)));
			ResumeLayout(false);
		}
	}
}
