/*
 * Shows a tool window explaining how a selected user relates to the current user: picture and
 * name, tag line, a remembered comment, shared friends and matching profile items. Assigning User,
 * or showing the form, calls LoadUserInfo, which displays a locally built "Loading..." page and
 * starts a background thread. That thread fetches an XML page from the configured web server,
 * swaps placeholder elements for locally built HTML fragments and displays the result. If the
 * fetch fails, it shows a page built only from local data instead. LoadHtml moves display calls
 * onto the main thread, and closing the window only hides it.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using log4net;

namespace Valsaza {
	/// <summary>
	/// Summary description for UserInfoForm.
	/// </summary>
	public class UserInfoForm : Form {

        /// <summary>
        /// Records the exception when the web request fails and the offline page is shown instead.
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(typeof(UserInfoForm));

        /// <summary>
        /// CSS class names written into div class attributes by TextHtml; each must match a
        /// selector in Stylesheet.
        /// </summary>
        private static string PlainStyle        = "plain";
        private static string BoldStyle         = "bold";
        private static string SpacerStyle       = "spacer";
        private static string LargeStyle        = "large";
        private static string MultiListItemStyle= "multi";

        /// <summary>
        /// Placed in the head of every page built locally (loading, empty and offline); the
        /// "loading" class is referenced directly by LoadingUserInfoHtml.
        /// </summary>
        private static string Stylesheet        =
                "body     { margin: 0; padding: 2px }" +
                ".plain   { font: 8pt Tahoma }" +
                ".bold    { font: bold 8pt Tahoma }" +
                ".spacer  { padding: 2px 0 2px 0 }" +
                ".large   { font: bold 11pt Tahoma }" +
                ".multi   { font: 8pt Tahoma; padding-left: 2px; }" +
                ".loading { font: 8pt Tahoma; color: #aaa; }";

		private App _app;
        private User _user;
        /// <summary>
        /// True once a load has been started for the current _user; cleared when the user changes
        /// so that a hidden form loads later, from OnVisibleChanged.
        /// </summary>
        private bool _hasRequestedUserInfo;
        /// <summary>
        /// Kept so Dispose can remove the same delegate from the static Application.Idle event,
        /// which would otherwise keep referencing this form.
        /// </summary>
        private EventHandler _idleHandler;
        /// <summary>
        /// Assigned on the UI thread and cleared by the worker itself when it finishes normally.
        /// </summary>
        private Thread _requestThread;
        /// <summary>
        /// Shared with the UI thread so LoadUserInfo can abort a request that is still waiting on
        /// the network.
        /// </summary>
        private WebRequest _request;

        private Panel _chatPanel;
        private Button _chatButton;
        private global::Valsaza.Html.HtmlEditor _infoHtmlView;
 
		private System.ComponentModel.Container components = null;

		public UserInfoForm(App app) {
			InitializeComponent();

			_app = app;

			// set the initial form bounds
			System.Drawing.Rectangle bounds = _app.SettingsMgr.InfoFormPos;
			// An empty rectangle means no position was saved, so the form is centred instead.
			if (!bounds.IsEmpty) {
				this.Location = new Point(bounds.Left, bounds.Top);
				this.Size = new Size(bounds.Width, bounds.Height);
			}
			else
				this.CenterToScreen();

			this.Visible = _app.SettingsMgr.InfoFormVisible;
		}

        /// <summary>
        /// Write-only; assigning the current user again does nothing, and a new user is loaded at
        /// once only if the form is visible.
        /// </summary>
        public User User {
            set {
                if (_user != value) {
                    _user = value;
                    _hasRequestedUserInfo = false;
                    if (Visible)
                        LoadUserInfo();
                }
            }
        }

		/// <summary>
		/// Idle is unsubscribed whether or not disposing is true, because the handler lives on a
		/// static event.
		/// </summary>
		protected override void Dispose(bool disposing) {
            if (_idleHandler != null) {
                System.Windows.Forms.Application.Idle -= _idleHandler;
                _idleHandler = null;
            }
            if( disposing ) {
                if( components != null )
                    components.Dispose();
			}
			base.Dispose( disposing );
		}

        private void LoadUserInfo() {
            // The request thread clears the field when it ends, so it is read once.
            Thread requestThread = _requestThread;
            // An earlier request is stopped first so its result cannot replace the page for the
            // new user; Join waits until the old worker has actually ended.
            if (requestThread != null) {
                requestThread.Abort();
                try {
                    // The request may not exist yet or may already be cleared, so any exception
                    // from aborting it is ignored.
                    _request.Abort();
                }
                catch {}
                requestThread.Join();
            }

            if (_user != null) {
                LoadHtml("<html><head><style type=\"text/css\">" + Stylesheet + "</style></head><body>" +
                         LoadingUserInfoHtml() +
                         "</body></html>");

                // A background thread does not keep the process alive on exit.
                _requestThread = new Thread(new ThreadStart(RequestThread));
                _requestThread.IsBackground = true;
                _requestThread.Start();
            }
            else
                LoadHtml("<html><head><style type=\"text/css\">" + Stylesheet + "</style></head><body>" +
                         EmptyDetailsHtml() +
                         "</body></html>");

            _hasRequestedUserInfo = true;
            UpdateChatButton();
        }

        /// <summary>
        /// Runs on the worker thread. The URL carries the viewed user's ID, this client's ID and
        /// the RequestToken hash, and the response must be well-formed XML because XmlDocument
        /// parses it.
        /// </summary>
        private void RequestThread() {
            try {
                string url = "http://" + _app.SettingsMgr.WebServer + "/web-site/UserInfo.vm" + 
                             "?user="        + _user.ID + 
                             "&requestUser=" + _app.DataMgr.ValsazaID + 
                             "&token="       + RequestToken;

                _request = WebRequest.Create(url);
                XmlDocument doc = new XmlDocument();
                // A null resolver stops the parser from fetching external DTDs or entities named
                // in the response.
                doc.XmlResolver = null;
                using (WebResponse response = _request.GetResponse()) {
                    doc.Load(response.GetResponseStream());
                }

                // insert all of the dynamic elements into the document
                ExpandDoc(doc);

                LoadHtml(doc.OuterXml);
            }
            catch (Exception e) {
                // An abort from LoadUserInfo also lands here; skipping the offline page then keeps
                // a superseded request from overwriting the newer page. The runtime rethrows the
                // abort after this block, so the field clearing below runs only on normal
                // completion.
                if ((Thread.CurrentThread.ThreadState & System.Threading.ThreadState.AbortRequested) == 0 &&
                    (Thread.CurrentThread.ThreadState & System.Threading.ThreadState.Aborted) == 0) {
                    
                    LoadHtml(GetOfflineDetails());
                    _logger.Debug(new ExceptionInfo(e));
                }
            }

            _requestThread = null;
            _request = null;
        }

        /// <summary>
        /// Joins user ID, own ID, username and password with single spaces, hashes the UTF-8 bytes
        /// with SHA-1 and returns the 20-byte hash as 40 lowercase hex characters, e.g. "0A-1B-…"
        /// becomes "0a1b…".
        /// </summary>
        private string RequestToken {
            get {
                string tokenString = _user.ID + " " +
                    _app.DataMgr.ValsazaID + " " +
                    _app.SettingsMgr.Username + " " +
                    _app.SettingsMgr.Password;
            
                byte[] data = Encoding.UTF8.GetBytes(tokenString);
                byte[] hash = new SHA1CryptoServiceProvider().ComputeHash(data);            
                return BitConverter.ToString(hash).Replace("-", "").ToLower();            
            }
        }

        /// <summary>
        /// Matches the MethodCallInvoker signature so LoadHtml can be queued through
        /// ControlInvoker; args[0] is the html string.
        /// </summary>
        private void LoadHtml(object[] args) {
            LoadHtml((string) args[0]);
        }

        private void LoadHtml(string html) {
            // The worker thread calls this, but the control must be updated on the main thread, so
            // the call is re-dispatched there with html packed into an array.
            if (Thread.CurrentThread != _app.MainThread) {
                _app.MainForm.ControlInvoker.Invoke(new MethodCallInvoker(LoadHtml), new object[] {html});
                return;
            }

            // The view stays disabled while loading and is re-enabled by OnIdle once the message
            // loop goes idle.
            _infoHtmlView.Enabled = false;
            _infoHtmlView.LoadHtml(html);
        }

        /// <summary>
        /// Only the first match of each of the four fixed placeholders is replaced, while every
        /// profileMatches element is handled. An element whose id attribute is missing, not a
        /// number, or names no known profile gets null html and is removed.
        /// </summary>
        private void ExpandDoc(XmlDocument doc) {
            // replace elements
            ReplaceElement(doc, "/html/body/pictureAndUserName", PictureAndUserNameHtml());
            ReplaceElement(doc, "/html/body/tagLine",            TagLineHtml());
            ReplaceElement(doc, "/html/body/friendDetails",      FriendDetailsHtml());
            ReplaceElement(doc, "/html/body/friends",            FriendsHtml());

            // process profileMatches elements
            foreach (XmlNode n in doc.SelectNodes("/html/body/profileMatches")) {
                Profile profile = null;
                string html = null;

                try {
                    profile = _app.DataMgr.GetProfileByID(int.Parse(n.Attributes["id"].Value));
                }
                catch {}

                if (profile != null)
                    html = ProfileMatchesHtml(profile);

                ReplaceElement(doc, n, html);
            }
        }

        /// <summary>
        /// Fallback page used when the server request fails. Shared friends and profiles appear
        /// only if at least one list is non-empty; otherwise a single explanatory line is shown.
        /// </summary>
        private string GetOfflineDetails() {
            StringBuilder sb = new StringBuilder();

            sb.Append("<html><head><style type=\"text/css\">" + Stylesheet + "</style></head><body>");
       
            sb.Append(PictureAndUserNameHtml());
            sb.Append(TagLineHtml());
            sb.Append(FriendDetailsHtml());

            if (_user.SharedProfiles.Count != 0 || _user.SharedFriends.Count != 0) {
                sb.Append(FriendsHtml());
                sb.Append(ProfilesHtml());
            } else
                sb.Append(NoSharedProfilesOrFriendsHtml());

            sb.Append("</body></html>");
            return sb.ToString();
        }

        private void ReplaceElement(XmlDocument doc, string expr, string html) {
            ReplaceElement(doc, doc.SelectSingleNode(expr), html);
        }

        /// <summary>
        /// Fragments are parsed with LoadXml, so each must be well-formed XML with one root
        /// element, which is why the builders wrap their output in a div or table. Null or empty
        /// html removes the placeholder, e.g. TagLineHtml returns "" for a user with no tag line.
        /// </summary>
        private void ReplaceElement(XmlDocument doc, XmlNode node, string html) {
            if (node != null) {
                if (!StringUtils.IsNullOrEmpty(html)) {
                    XmlDocument frag = new XmlDocument();
                    frag.LoadXml(html);
                    node.ParentNode.ReplaceChild(doc.ImportNode(frag.DocumentElement, true), node);
                } else
                    node.ParentNode.RemoveChild(node);
            }
        }

        private string PictureAndUserNameHtml() {
            StringBuilder sb = new StringBuilder();

            sb.Append("<table cellpadding=\"0\" cellspacing=\"0\"><tr>");

            if (_user.PictureUrl != null)
                sb.Append("<td><img src=\"" + StringUtils.EscapeHtml(_user.PictureUrl).Replace("\"", "&quot;") + "\" width=\"32\" height=\"32\"/>&#160;</td>");

            sb.Append("<td>");
            // "Match" is used as the heading when the user has no full name.
            if (_user.FullName.Length != 0)
                sb.Append(TextHtml(_user.FullName, LargeStyle));            
            else
                sb.Append(TextHtml("Match", LargeStyle));            
            sb.Append("</td>");

            sb.Append("</tr></table>");
            
            return sb.ToString();
        }

        private string TagLineHtml() {
            StringBuilder sb = new StringBuilder();
        
            if (_user.TagLine.Length > 0) {
                sb.Append("<div>");

                sb.Append(SpacerHtml());
                sb.Append(TextHtml("Tag line", BoldStyle));
                sb.Append(TextHtml(_user.TagLine, PlainStyle));

                sb.Append("</div>");
            }
    
            return sb.ToString();
        }

        private string LoadingUserInfoHtml() {
            StringBuilder sb = new StringBuilder();

            sb.Append(PictureAndUserNameHtml());
            sb.Append(TagLineHtml());
            sb.Append(FriendDetailsHtml());

            sb.Append(SpacerHtml());
            sb.Append(SpacerHtml());
            
            sb.Append("<div class=\"loading\"><center>Loading...</center></div>");
        
            return sb.ToString();
        }

        private string FriendDetailsHtml() {
            StringBuilder sb = new StringBuilder();
            Friend friend = _app.DataMgr.GetFriendFromUser(_user);

            if (friend != null && friend.Comment != null) {
                sb.Append("<div>");
                sb.Append(SpacerHtml());
                sb.Append(TextHtml("RememberMe", BoldStyle));
                // The comment is escaped before line breaks are formatted, so the user's text
                // stays inert while the break markup added afterwards passes through
                // TextUnescapedHtml unchanged.
                sb.Append(TextUnescapedHtml(StringUtils.FormatHtmlLineBreaks(StringUtils.EscapeHtml(friend.Comment)), PlainStyle));
                sb.Append("</div>");
            }

            return sb.ToString();
        }

        private string ProfilesHtml() {
            // Copying into a new ArrayList means sorting does not reorder the user's own
            // SharedProfiles collection.
            ArrayList profiles = new ArrayList(_user.SharedProfiles);
            profiles.Sort(new Profile.NameComparer());
            StringBuilder sb = new StringBuilder();

            // output matching profiles
            foreach (Profile profile in profiles)
                sb.Append(ProfileHtml(profile));

            return sb.ToString();
        }

        private string ProfileHtml(Profile profile) {
            StringBuilder sb = new StringBuilder();
            
            sb.Append(SpacerHtml());
            sb.Append(SpacerHtml());

            sb.Append(TextHtml("Profile: " + profile.Name, LargeStyle));
            sb.Append(ProfileMatchesHtml(profile));

            return sb.ToString();
        }

        /// <summary>
        /// Header items are held back and printed only before the next item the user matches, so a
        /// header with no matches is never shown. If no header precedes the first match, one spacer
        /// is added instead. Multi-list items print their label once per label change: two
        /// consecutive "Sports" items give "Sports", then both values in the multi style.
        /// multiListItemGroup is not reset by plain items, so a later run with the same label
        /// repeats no label.
        /// </summary>
        private string ProfileMatchesHtml(Profile profile) {
            StringBuilder sb = new StringBuilder();
            
            sb.Append("<div>");

            // output the items for the profile
            ProfileItem curHeaderItem = null;
            string multiListItemGroup = null;
            bool space = true;
            foreach (ProfileItem item in profile.Items) {
                if (item.IsHeaderItem)
                    curHeaderItem = item;
                else if (_user.HasMatchingProfileItem(profile, item)) {
                    // output the header if there is one
                    if (curHeaderItem != null) {
                        sb.Append(SpacerHtml());
                        sb.Append(TextHtml(curHeaderItem.DisplayValue, curHeaderItem.IsBold ? BoldStyle : PlainStyle));
                        curHeaderItem = null;
                        space = false;
                    }

                    // add exta spacing at the start of the profile
                    if (space) {
                        sb.Append(SpacerHtml());
                        space = false;
                    }

                    // make a unique group item list if need be
                    if (item.IsMultiListItem) {
                        if (!item.Label.Equals(multiListItemGroup)) {
                            sb.Append(TextHtml(item.Label, PlainStyle));                            
                            multiListItemGroup = item.Label;
                        }

                        sb.Append(TextHtml(item.DisplayValue, MultiListItemStyle));
                    }
                    else
                        sb.Append(TextHtml(item.DisplayValue, PlainStyle));
                }
            }

            sb.Append("</div>");

            return sb.ToString();
        }

        /// <summary>
        /// Returns "" when there are no shared friends, which makes ReplaceElement remove the
        /// placeholder.
        /// </summary>
        private string FriendsHtml() {
            StringBuilder sb = new StringBuilder();

            if (_user.SharedFriends.Count != 0) {
                sb.Append("<div>");

                sb.Append(SpacerHtml());
                sb.Append(SpacerHtml());

                sb.Append(TextHtml("Shared Friends", LargeStyle));

                // output friends
                foreach (Friend friend in _user.SharedFriends) {
                    sb.Append(SpacerHtml());
                    sb.Append(TextHtml(friend.Name, BoldStyle));
                    if (friend.Comment != null)
                        sb.Append(TextUnescapedHtml(StringUtils.FormatHtmlLineBreaks(StringUtils.EscapeHtml(friend.Comment)), PlainStyle));
                }

                sb.Append("</div>");
            }

            return sb.ToString();
        }

        private string NoSharedProfilesOrFriendsHtml() {
            StringBuilder sb = new StringBuilder();

            sb.Append(SpacerHtml());
            sb.Append(TextHtml("You have no shared profiles or friends in common with this user.", PlainStyle));

            return sb.ToString();
        }

        private string EmptyDetailsHtml() {
            return TextHtml("Select a match or friend to see how the user is relevant to you.", PlainStyle);
        }

        /// <summary>
        /// Escapes the text, so it is used for all user-supplied values; class names are inserted
        /// as given.
        /// </summary>
        private string TextHtml(string text, string cssClass) {
            return "<div class=\"" + cssClass + "\">" + StringUtils.EscapeHtml(text) + "</div>";
        }

        /// <summary>
        /// The caller must already have escaped any untrusted parts of text.
        /// </summary>
        private string TextUnescapedHtml(string text, string cssClass) {
            return "<div class=\"" + cssClass + "\">" + text + "</div>";
        }

        /// <summary>
        /// An empty div whose spacer class padding produces a small vertical gap.
        /// </summary>
        private string SpacerHtml() {
            return TextHtml("", SpacerStyle);
        }

        /// <summary>
        /// The label is passed through StringUtils.FitString with the button and is rebuilt on
        /// every resize through OnChatButtonResize.
        /// </summary>
        private void UpdateChatButton() {
            if (_user != null) {
                // show the button
                string label = "Chat with " + (_user.FullName.Length != 0 ? _user.FullName : "this user");
                _chatButton.Text = StringUtils.FitString(label, _chatButton);            
                _chatButton.Visible = true;
            }
            else
                _chatButton.Visible = false;
        }

		#region Windows Form Designer generated code
		/// <summary>
		/// The HTML view fills the form above a bottom-docked panel; scripting and in-place
		/// navigation are off, and the chat button starts hidden until UpdateChatButton shows it.
		/// </summary>
		private void InitializeComponent() {
            this._infoHtmlView = new global::Valsaza.Html.HtmlEditor();
            this._chatPanel = new System.Windows.Forms.Panel();
            this._chatButton = new System.Windows.Forms.Button();
            this._chatPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // _infoHtmlView
            // 
            this._infoHtmlView.AbsolutePositioningEnabled = false;
            this._infoHtmlView.AllowInPlaceNavigation = false;
            this._infoHtmlView.Border3d = false;
            this._infoHtmlView.BordersVisible = false;
            this._infoHtmlView.DesignModeEnabled = false;
            this._infoHtmlView.Dock = System.Windows.Forms.DockStyle.Fill;
            this._infoHtmlView.FlatScrollBars = false;
            this._infoHtmlView.Location = new System.Drawing.Point(0, 0);
            this._infoHtmlView.MultipleSelectionEnabled = false;
            this._infoHtmlView.Name = "_infoHtmlView";
            this._infoHtmlView.ScriptEnabled = false;
            this._infoHtmlView.ScriptObject = null;
            this._infoHtmlView.ScrollBarsEnabled = true;
            this._infoHtmlView.Size = new System.Drawing.Size(232, 189);
            this._infoHtmlView.TabIndex = 2;
            this._infoHtmlView.TabStop = false;
            // 
            // _chatPanel
            // 
            this._chatPanel.Controls.Add(this._chatButton);
            this._chatPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this._chatPanel.Location = new System.Drawing.Point(0, 189);
            this._chatPanel.Name = "_chatPanel";
            this._chatPanel.Size = new System.Drawing.Size(232, 27);
            this._chatPanel.TabIndex = 3;
            // 
            // _chatButton
            // 
            this._chatButton.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this._chatButton.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this._chatButton.Location = new System.Drawing.Point(0, 3);
            this._chatButton.Name = "_chatButton";
            this._chatButton.Size = new System.Drawing.Size(232, 23);
            this._chatButton.TabIndex = 0;
            this._chatButton.Text = "Chat";
            this._chatButton.Visible = false;
            this._chatButton.Click += new System.EventHandler(this.OnClickChatButton);
            this._chatButton.Resize += new System.EventHandler(this.OnChatButtonResize);
            // 
            // UserInfoForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 14);
            this.ClientSize = new System.Drawing.Size(232, 216);
            this.Controls.Add(this._infoHtmlView);
            this.Controls.Add(this._chatPanel);
            this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "UserInfoForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "Discover";
            this.Closing += new System.ComponentModel.CancelEventHandler(this.OnClosing);
            this.Load += new System.EventHandler(this.OnLoad);
            this.VisibleChanged += new System.EventHandler(this.OnVisibleChanged);
            this._chatPanel.ResumeLayout(false);
            this.ResumeLayout(false);

		}
		#endregion
        
        private void OnLoad(Object s, EventArgs e) {
            _idleHandler = new EventHandler(OnIdle);
            System.Windows.Forms.Application.Idle += _idleHandler;

            User = _user;
        }

		/// <summary>
		/// Cancelling the close and hiding instead keeps this single form instance reusable, and
		/// focus returns to the main form.
		/// </summary>
		private void OnClosing(Object sender, CancelEventArgs e) {
            _app.MainForm.Activate();
            Hide();
            e.Cancel = true;
		}

        private void OnClickChatButton(object sender, EventArgs e) {
            if (_user != null)
                _app.ChatMgr.StartChat(_user, null);
        }

        private void OnChatButtonResize(object sender, EventArgs e) {
            UpdateChatButton();
        }

        /// <summary>
        /// Enabled is tested first so the property is set only once per load rather than on every
        /// idle event.
        /// </summary>
        private void OnIdle(object sender, EventArgs e) {
            if (!_infoHtmlView.Enabled)
                _infoHtmlView.Enabled = true;
        }
        
        /// <summary>
        /// Performs the load that was deferred when the user changed while the form was hidden.
        /// </summary>
        private void OnVisibleChanged(object sender, EventArgs e) {
            if (Visible && !_hasRequestedUserInfo)
                LoadUserInfo();
        }
	}

    /// <summary>
    /// Signature that ControlInvoker uses to call LoadHtml(object[]) on the main thread.
    /// </summary>
    public delegate void MethodCallInvoker(Object[] o);
}
