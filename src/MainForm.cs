/*
 * Main window that lists nearby users reported by PresenceMgr and lets the user set their own tag
 * line, display name, availability threshold and group filter. OnLoad builds the event delegates
 * and subscribes them, after which PresenceMgr events add, remove or replace rows one at a time,
 * while availability or match-profile changes call Reload to rebuild everything. Reload
 * unsubscribes, refills the list and the filter combo box, restarts the banner rotation and
 * subscribes again, so the two calls stay paired. An Application.Idle handler polls sync state and
 * shows a help link when nobody has appeared for a while. Timers reset the tray icon, clear
 * transient status text and rotate banners. Reload and OnIdle use the info form created in OnLoad,
 * so they must not run before the form has loaded.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace Valsaza {
    public class MainForm : Form {
        private IContainer components;
        private StatusBar _mainStatusBar;
        private MainMenu _mainMenu;
        private MenuItem _fileMenuItem;
        private MenuItem _exitMenuItem;
        private MenuItem _toolsMenuItem;
        private MenuItem _optionsMenuItem;
        private MenuItem _helpMenuItem;
        private MenuItem _aboutMenuItem;
        private ToolBar _mainToolBar;
        private ImageList _mainToolBarImageList;
        private TrackBar _availabilityTrackBar;
        private ToolBarButton _revealToolBarButton;
        private ToolBarButton _chatToolBarButton;
        private Label _acceptAllLabel;
        private Label _blockAllLabel;
        private NotifyIcon _notifyIcon;
        private Timer _notifyIconTimer;
        private PictureBox _bannerPictureBox;
        private Button _tagLineButton;
        private MenuItem _userMenuItem;
        private MenuItem _revealMenuItem;
        private MenuItem _chatMenuItem;
        private MenuItem _accountMenuItem;
        private Timer _mainStatusBarTimer;
        private MenuItem _feedbackMenuItem;
        /// <summary>
        /// Shows a green or yellow icon for whether the server has new data; OnIdle sets it and
        /// clears it when SyncMgr is closed.
        /// </summary>
        private StatusBarPanel _dataStatusBarPanel;
        private StatusBarPanel _mainStatusBarPanel;
        private MenuItem _valsazaHelpMenuItem;
        private ToolBarButton _syncToolBarButton;
        private ToolBarButton _separator1ToolBarButton;
        private Timer _bannerTimer;
        private MenuItem _syncMenuItem;
        private MenuItem _blockMenuItem;
        private ContextMenu _userContextMenu;
        private MenuItem _chatUserMenuItem;
        private MenuItem _blockUserMenuItem;
        private Button _nameButton;
        private Panel _presencePanel;
        private GroupBox _presenceGroupBox;
        private Splitter _mainSplitter;
        private ToolTip _mainToolTip;
        /// <summary>
        /// Shows connection state to the chat server; OnLoad collapses it to zero width outside
        /// debug builds.
        /// </summary>
        private StatusBarPanel _jabberStatusBarPanel;
        private MenuItem _supportMenuItem;
        private TextBox _tagLineTextBox;
        private TextBox _nameTextBox;
        private Label _matchProfileLabel;
        private ComboBox _matchProfileComboBox;
        private Panel _visibilityPanel;
        private GroupBox _visibilityGroupBox;
        private Panel _availabilityPanel;
        private Panel _matchProfilePanel;
        private StatusBarPanel _leftSpacerStatusBarPanel;
        private StatusBarPanel _rightSpacerStatusBarPanel;
        private StatusBarPanel _matchesStatusBarPanel;
        private MenuItem _unblockAllMenuItem;
        private MenuItem _separatorUserMenuItem;
        private MenuItem _presenceMenuItem;
        private MenuItem _proximityMenuItem;
        private MenuItem _locationMenuItem;
        /// <summary>
        /// Hidden until the known-user list has stayed empty for EmptyListLinkDelaySeconds; OnIdle
        /// shows it and OnUserAdded hides it.
        /// </summary>
        private LinkLabel _emptyListLinkLabel;
        private App _app;
        private Icon _greenDataIcon;
        private Icon _yellowDataIcon;
        private Icon _redDataIcon;
        private Icon _greenTrayIcon;
        private Icon _yellowTrayIcon;
        private Icon _redTrayIcon;
        /// <summary>
        /// Shows the pop-up balloons for newly found users.
        /// </summary>
        private BalloonNotifyIcon _balloonNotifyIcon;
        /// <summary>
        /// Created in OnLoad rather than the constructor; it follows the list selection and its
        /// visibility drives the Discover toggle button.
        /// </summary>
        private UserInfoForm _userInfoForm;
        /// <summary>
        /// One sort-direction flag per list column, flipped on each header click and read when a
        /// new sorter is built.
        /// </summary>
        private bool[] _matchesListViewItemIsDescending;
        /// <summary>
        /// True between left mouse down and up on the slider; while set, IsVisibleUser filters by
        /// the slider's value instead of PresenceMgr.Availability, and Reload leaves the slider
        /// position alone.
        /// </summary>
        private bool _isDraggingAvailabilityTrackBar;
        private ControlInvoker _controlInvoker;
        /// <summary>
        /// Profiles that have a banner image, rebuilt by InitBanners; _bannerIndex is the current
        /// position and stays below Count because the timer only runs when Count is non-zero.
        /// </summary>
        private IList _bannerProfiles;
        private int _bannerIndex;
        /// <summary>
        /// Target of a banner click; set together with the image in LoadBanner.
        /// </summary>
        private string _bannerUrl;
        /// <summary>
        /// The handlers are kept in fields so UnsubscribeEvents removes the same delegate instances
        /// SubscribeEvents added.
        /// </summary>
        private PresenceMgr.UserAddedHandler _userAddedHandler;
        private PresenceMgr.UserRemovedHandler _userRemovedHandler;
        private PresenceMgr.UserUpdatedHandler _userUpdatedHandler;
        private PresenceMgr.AvailabilityChangedHandler _availabilityChangedHandler;
        private PresenceMgr.MatchProfileChangedHandler _matchProfileChangedHandler;
        private PresenceMgr.TagLineChangedHandler _tagLineChangedHandler;
        private PresenceMgr.DisplayNameTypeChangedHandler _displayNameTypeChangedHandler;
        private JabberMgr.StateChangedHandler _jabberStateChangedHandler;
        private Panel _matchesPanel;
        private ListView _matchesListView;
        private ColumnHeader _matchesTimeColumnHeader;
        private ColumnHeader _matchesNameColumnHeader;
        private ColumnHeader _matchesRelevanceColumnHeader;
        private ColumnHeader _matchesTagLineColumnHeader;
        private Panel _matchesHeaderPanel;
        private Label _matchesPeopleLabel;
        private Label _matchesCountLabel;
        /// <summary>
        /// Kept so Dispose can detach from the static Application.Idle event, which would otherwise
        /// keep calling OnIdle on this form.
        /// </summary>
        private EventHandler _idleHandler;
        /// <summary>
        /// DateTime.MinValue means no countdown is running; otherwise it is the moment after which
        /// the empty-list link may appear.
        /// </summary>
        private DateTime _emptyListLinkDisplayTime = DateTime.MinValue;

        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(MainForm));
        /// <summary>
        /// After a new user appears the tray icon stays green for this long before
        /// OnNotifyIconTimerTick sets yellow or red.
        /// </summary>
        private static readonly int MaxNewUserNotifyIconSeconds = 30;
        /// <summary>
        /// Used both as the balloon display time and as the age limit for users that still get a
        /// balloon.
        /// </summary>
        private static readonly int BalloonNotifyIconSeconds = 5;
        private static readonly int MainStatusBarTextSeconds = 3;
        private static readonly int EmptyListLinkDelaySeconds = 30;
        /// <summary>
        /// Pixel width that balloon lines and every tag line are fitted to.
        /// </summary>
        private static readonly int MaxBalloonTextWidth = 300;
        /// <summary>
        /// Repeated to draw the relevance column as a bar: three symbols per score point, capped at
        /// ten points.
        /// </summary>
        private static readonly char RelevanceSymbol = '\u05C0';
        private static readonly Color RelevanceColor = Color.FromArgb(145, 200, 75);
        /// <summary>
        /// Repeated ten times to make the non-selectable divider row in the group filter.
        /// </summary>
        private static readonly char MatchProfileComboBoxSeparatorSymbol = '\u2014';
        /// <summary>
        /// Position of the divider: directly under "All" at index 0.
        /// </summary>
        private static readonly int MatchProfileComboBoxSeparatorIndex = 1;

        /// <summary>
        /// Icons are loaded once here so OnIdle can compare them by reference to avoid reassigning
        /// the same icon.
        /// </summary>
        public MainForm(App app) {
            _app = app;
            InitializeComponent();
            _greenDataIcon = ImageUtils.LoadIcon("GreenDataIcon");
            _yellowDataIcon = ImageUtils.LoadIcon("YellowDataIcon");
            _redDataIcon = ImageUtils.LoadIcon("RedDataIcon");
            _greenTrayIcon = ImageUtils.LoadIcon("GreenNotifyIcon");
            _yellowTrayIcon = ImageUtils.LoadIcon("YellowNotifyIcon");
            _redTrayIcon = ImageUtils.LoadIcon("RedNotifyIcon");
            _balloonNotifyIcon = new BalloonNotifyIcon();
            _controlInvoker = new ControlInvoker(this);
        }

        /// <summary>
        /// Rebuilds every view from the managers' current state; unsubscribing first lets the later
        /// SubscribeEvents call run without attaching the handlers twice.
        /// </summary>
        public void Reload() {
            if (_app.PresenceMgr.IsOpen) {
                UnsubscribeEvents();
            }
            // Stops rotation while InitBanners rebuilds the banner list, which re-enables the
            // timer only if there are banners.
            _bannerTimer.Enabled = false;
            ReloadMatchLists();
            ReloadProfileComboBox();
            if (_app.PresenceMgr.IsOpen) {
                // OnTrackBarValueChanged calls Reload while the user drags, so moving the slider
                // here would fight the drag.
                if (!_isDraggingAvailabilityTrackBar) {
                    _availabilityTrackBar.Value = _app.PresenceMgr.Availability;
                }
                _tagLineTextBox.Text = StringUtils.FitString(_app.PresenceMgr.TagLine, _tagLineTextBox);
                _nameTextBox.Text = StringUtils.FitString(_app.PresenceMgr.DisplayName, _nameTextBox);
                SubscribeEvents();
                UpdateMatchesCountLabels();
            } else {
                // With presence closed no rows are added, so the count label is blanked.
                _matchesCountLabel.Text = "";
            }
            InitBanners();
            _matchesStatusBarPanel.Text = _app.DataMgr.TotalMatches.ToString() + " matches";
            Refresh();
            // Rebuilding the list can change or drop the selection, so the info form is pointed at
            // whatever is selected now.
            _userInfoForm.User = SelectedUser;
        }

        public ControlInvoker ControlInvoker {
            get { return _controlInvoker; }
        }

        /// <summary>
        /// Each row's Tag holds its User; the getter returns the selected row's user or null, and
        /// the setter finds a row by reference and selects it, clearing the selection when no row
        /// holds that user.
        /// </summary>
        public User SelectedUser {
            get {
                ListViewItem item = SelectedListViewItem;
                if (item != null) {
                    return (User)item.Tag;
                }
                return null;
            }
            set {
                foreach (ListViewItem item in _matchesListView.Items) {
                    if (item.Tag == value) {
                        SelectedListViewItem = item;
                        return;
                    }
                }
                SelectedListViewItem = null;
            }
        }

        public void ShowNotificationBalloon(string title, string text) {
            // Balloon id 1 is used for every notice; the time is passed in milliseconds, 5 seconds
            // giving 5000.
            _balloonNotifyIcon.ShowBalloon(1u, title, text, BalloonNotifyIconSeconds * 1000);
        }

        /// <summary>
        /// Setting text repaints the bar at once and restarts the one-shot timer whose tick clears
        /// the text after MainStatusBarTextSeconds.
        /// </summary>
        public string StatusBarText {
            get { return _mainStatusBarPanel.Text; }
            set {
                _mainStatusBarPanel.Text = value;
                _mainStatusBar.Refresh();
                _mainStatusBarTimer.Interval = MainStatusBarTextSeconds * 1000;
                _mainStatusBarTimer.Enabled = true;
            }
        }

        /// <summary>
        /// The idle handler is removed even when called from a finalizer path, because
        /// Application.Idle is static.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (_idleHandler != null) {
                Application.Idle -= _idleHandler;
                _idleHandler = null;
            }
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Called from OnLoad and Reload; every call must be matched by UnsubscribeEvents or each
        /// event would reach its handler more than once.
        /// </summary>
        private void SubscribeEvents() {
            _app.PresenceMgr.OnUserAdded += _userAddedHandler;
            _app.PresenceMgr.OnUserRemoved += _userRemovedHandler;
            _app.PresenceMgr.OnUserUpdated += _userUpdatedHandler;
            _app.PresenceMgr.OnAvailabilityChanged += _availabilityChangedHandler;
            _app.PresenceMgr.OnMatchProfileChanged += _matchProfileChangedHandler;
            _app.PresenceMgr.OnTagLineChanged += _tagLineChangedHandler;
            _app.PresenceMgr.OnDisplayNameTypeChanged += _displayNameTypeChangedHandler;
            _app.JabberMgr.OnStateChanged += _jabberStateChangedHandler;
        }

        private void UnsubscribeEvents() {
            _app.PresenceMgr.OnUserAdded -= _userAddedHandler;
            _app.PresenceMgr.OnUserRemoved -= _userRemovedHandler;
            _app.PresenceMgr.OnUserUpdated -= _userUpdatedHandler;
            _app.PresenceMgr.OnAvailabilityChanged -= _availabilityChangedHandler;
            _app.PresenceMgr.OnMatchProfileChanged -= _matchProfileChangedHandler;
            _app.PresenceMgr.OnTagLineChanged -= _tagLineChangedHandler;
            _app.PresenceMgr.OnDisplayNameTypeChanged -= _displayNameTypeChangedHandler;
            _app.JabberMgr.OnStateChanged -= _jabberStateChangedHandler;
        }

        /// <summary>
        /// Collects every profile with a banner path, shows the first one or the default banner,
        /// and runs the one-minute rotation timer only when at least one profile banner exists.
        /// </summary>
        private void InitBanners() {
            _bannerProfiles = new ArrayList();
            _bannerIndex = 0;
            foreach (Profile profile in _app.DataMgr.Profiles) {
                if (profile.BannerPath != null) {
                    _bannerProfiles.Add(profile);
                }
            }
            LoadBanner();
            _bannerTimer.Enabled = _bannerProfiles.Count != 0;
        }

        /// <summary>
        /// When there is no profile banner or its file yields no bitmap, the built-in "Banner"
        /// image and a page on the configured web server are used instead. The previous image is
        /// disposed only after the picture box holds the new one.
        /// </summary>
        private void LoadBanner() {
            Profile profile = null;
            Bitmap bitmap = null;
            if (_bannerProfiles.Count != 0) {
                profile = (Profile)_bannerProfiles[_bannerIndex];
                bitmap = ImageUtils.BitmapFromFile(profile.BannerPath);
            }
            Image oldBanner = _bannerPictureBox.Image;
            if (bitmap != null) {
                _bannerPictureBox.Image = bitmap;
                _bannerUrl = profile.BannerUrl;
            } else {
                _bannerPictureBox.Image = ImageUtils.LoadBitmap("Banner");
                _bannerUrl = "https://" + _app.SettingsMgr.WebServer + "/web-site/EditFriends.vm";
            }
            // The hand cursor signals a clickable banner; a profile with no BannerUrl leaves
            // _bannerUrl null and shows the default cursor.
            _bannerPictureBox.Cursor = _bannerUrl != null ? Cursors.Hand : Cursors.Default;
            if (oldBanner != null) {
                oldBanner.Dispose();
            }
        }

        /// <summary>
        /// Runs whenever the message queue drains, so it polls sync state and selection instead of
        /// waiting for events; icons are only reassigned when they differ to avoid repainting on
        /// every pass.
        /// </summary>
        private void OnIdle(object sender, EventArgs e) {
            _syncMenuItem.Enabled = !_app.SyncMgr.IsSyncing;
            _revealToolBarButton.Pushed = _userInfoForm.Visible;
            _chatToolBarButton.Enabled = SelectedListViewItem != null;
            _acceptAllLabel.Enabled = _availabilityTrackBar.Enabled;
            _blockAllLabel.Enabled = _availabilityTrackBar.Enabled;
            if (_app.SyncMgr.IsOpen) {
                if (_app.SyncMgr.ServerHasNewData) {
                    if (_dataStatusBarPanel.Icon != _yellowDataIcon) {
                        _dataStatusBarPanel.Icon = _yellowDataIcon;
                        _dataStatusBarPanel.ToolTipText = "New data is available";
                    }
                } else if (_dataStatusBarPanel.Icon != _greenDataIcon) {
                    _dataStatusBarPanel.Icon = _greenDataIcon;
                    _dataStatusBarPanel.ToolTipText = "No new data";
                }
            } else if (_dataStatusBarPanel.Icon != null) {
                _dataStatusBarPanel.Icon = null;
                _dataStatusBarPanel.ToolTipText = "";
            }
            // The check uses PresenceMgr's count, not the list's rows, so users hidden by filters
            // keep the link away. The first empty idle pass starts a 30 second countdown and a
            // later pass past the deadline shows the link.
            if (_app.PresenceMgr.Users.Count == 0 && !_emptyListLinkLabel.Visible) {
                if (_emptyListLinkDisplayTime == DateTime.MinValue) {
                    _emptyListLinkDisplayTime = DateTime.Now.AddSeconds(EmptyListLinkDelaySeconds);
                } else if (DateTime.Now > _emptyListLinkDisplayTime) {
                    _emptyListLinkLabel.Visible = true;
                }
            }
        }

        /// <summary>
        /// Builds one row only for a user IsVisibleUser accepts, but refreshes the count label
        /// either way.
        /// </summary>
        private void OnUserAdded(User user) {
            if (IsVisibleUser(user)) {
                _emptyListLinkLabel.Visible = false;
                _emptyListLinkDisplayTime = DateTime.MinValue;
                ListViewItem item = new ListViewItem(user.AddedTime.ToShortTimeString());
                // Needed so the bold friend name and the green relevance text are drawn with their
                // own styles instead of the row's.
                item.UseItemStyleForSubItems = false;
                if (user.IsFriend) {
                    ListViewItem.ListViewSubItem nameItem = new ListViewItem.ListViewSubItem(item, user.FullName);
                    nameItem.Font = new Font(nameItem.Font.FontFamily.Name, nameItem.Font.Size, FontStyle.Bold);
                    item.SubItems.Add(nameItem);
                } else {
                    item.SubItems.Add(user.FullName);
                }
                // Score 4 gives 12 symbols; score 15 is capped at 10 and gives 30.
                string relevanceText = StringUtils.StringFromChars(RelevanceSymbol, Math.Min(user.TotalScore, 10) * 3);
                ListViewItem.ListViewSubItem relevanceItem = item.SubItems.Add(relevanceText);
                relevanceItem.ForeColor = RelevanceColor;
                item.SubItems.Add(user.TagLine);
                item.Tag = user;
                _matchesListView.Items.Add(item);
                // A green tray icon marks fresh arrivals; the one-shot timer later turns it yellow
                // or red.
                _notifyIcon.Icon = _greenTrayIcon;
                _notifyIconTimer.Interval = MaxNewUserNotifyIconSeconds * 1000;
                _notifyIconTimer.Enabled = true;
                // The age check keeps replayed users, as when ReloadMatchLists re-adds everyone,
                // from popping balloons again: a user added 3 seconds ago gets one, one added 8
                // seconds ago does not.
                if (IsNotificationEnabledForUser(user)
                    && (DateTime.Now - user.AddedTime).TotalSeconds <= BalloonNotifyIconSeconds) {
                    ShowNotificationBalloon(GetUserBalloonTitle(user), GetUserToolTipText(user, MaxBalloonTextWidth));
                }
            }
            UpdateMatchesCountLabels();
        }

        /// <summary>
        /// Removes only the first row tagged with this user; a user with no row just refreshes the
        /// count. An emptied list turns the tray icon red.
        /// </summary>
        private void OnUserRemoved(User user) {
            foreach (ListViewItem item in _matchesListView.Items) {
                if (item.Tag == user) {
                    _matchesListView.Items.Remove(item);
                    if (_matchesListView.Items.Count == 0) {
                        _notifyIcon.Icon = _redTrayIcon;
                    }
                    break;
                }
            }
            UpdateMatchesCountLabels();
        }

        /// <summary>
        /// Removal and re-adding recompute visibility and every column; the selection is restored
        /// afterwards because removing the row drops it, and it is cleared if the user no longer
        /// passes the filters.
        /// </summary>
        private void OnUserUpdated(User user) {
            User selectedUser = SelectedUser;
            OnUserRemoved(user);
            OnUserAdded(user);
            if (selectedUser == user) {
                SelectedUser = user;
            }
        }

        /// <summary>
        /// Visibility depends on availability, so the whole list is rebuilt.
        /// </summary>
        private void OnAvailabilityChanged() {
            Reload();
            _app.TrackingMgr.TrackAvailabilityChanged();
        }

        private void OnMatchProfileChanged() {
            Reload();
        }

        private void OnTagLineChanged() {
            _tagLineTextBox.Text = StringUtils.FitString(_app.PresenceMgr.TagLine, _tagLineTextBox);
            _app.TrackingMgr.TrackTagLineChanged();
        }

        private void OnDisplayNameTypeChanged() {
            _nameTextBox.Text = StringUtils.FitString(_app.PresenceMgr.DisplayName, _nameTextBox);
        }

        /// <summary>
        /// Unpacks an argument array holding the old state at index 0 and the new state at index 1,
        /// and forwards it to the typed overload.
        /// </summary>
        private void OnJabberStateChanged(object[] args) {
            OnJabberStateChanged((JabberMgr.JabberState)args[0], (JabberMgr.JabberState)args[1]);
        }

        /// <summary>
        /// Does nothing outside debug builds, where the connection panel is hidden.
        /// </summary>
        private void OnJabberStateChanged(JabberMgr.JabberState oldState, JabberMgr.JabberState newState) {
            if (!_app.IsDebug) {
                return;
            }
            // Controls may only be touched on the UI thread, so calls from other threads are
            // re-sent through ControlInvoker with the same states and this call returns.
            if (System.Threading.Thread.CurrentThread != _app.MainThread) {
                _app.MainForm.ControlInvoker.Invoke(new MethodCallInvoker(OnJabberStateChanged), new object[] { oldState, newState });
                return;
            }
            // Red means not connected, green means in the room, and every state in between shows
            // yellow.
            if (newState == JabberMgr.JabberState.NotConnected) {
                _jabberStatusBarPanel.Icon = _redDataIcon;
                _jabberStatusBarPanel.ToolTipText = "Not connected to Valsaza server";
            } else if (newState == JabberMgr.JabberState.EnteredRoom) {
                _jabberStatusBarPanel.Icon = _greenDataIcon;
                _jabberStatusBarPanel.ToolTipText = "Connected to Valsaza server";
            } else {
                _jabberStatusBarPanel.Icon = _yellowDataIcon;
                _jabberStatusBarPanel.ToolTipText = "Connecting to Valsaza server";
            }
            switch (newState) {
            case JabberMgr.JabberState.NotConnected:
                StatusBarText = _app.ResourceMgr.GetString("JabberNotConnectedInfo");
                break;
            case JabberMgr.JabberState.Connecting:
                StatusBarText = _app.ResourceMgr.GetString("JabberConnectingInfo");
                break;
            case JabberMgr.JabberState.Connected:
                StatusBarText = _app.ResourceMgr.GetString("JabberConnectedInfo");
                break;
            case JabberMgr.JabberState.LoggingIn:
                StatusBarText = _app.ResourceMgr.GetString("JabberLoggingInInfo");
                break;
            case JabberMgr.JabberState.LoggedIn:
                StatusBarText = _app.ResourceMgr.GetString("JabberLoggedInInfo");
                break;
            case JabberMgr.JabberState.EnteringRoom:
                StatusBarText = _app.ResourceMgr.GetString("JabberEnteringRoomInfo");
                break;
            case JabberMgr.JabberState.EnteredRoom:
                StatusBarText = _app.ResourceMgr.GetString("JabberEnteredRoomInfo");
                break;
            }
        }

        /// <summary>
        /// MultiSelect is off, so at most one row is selected; any value not found in the list
        /// clears the selection.
        /// </summary>
        private ListViewItem SelectedListViewItem {
            get {
                if (_matchesListView.SelectedItems.Count > 0) {
                    return _matchesListView.SelectedItems[0];
                }
                return null;
            }
            set {
                if (_matchesListView.Items.Contains(value)) {
                    value.Selected = true;
                } else {
                    _matchesListView.SelectedItems.Clear();
                }
            }
        }

        /// <summary>
        /// Replays every known user through OnUserAdded inside BeginUpdate/EndUpdate, then
        /// reselects the user that was selected before, if still visible.
        /// </summary>
        private void ReloadMatchLists() {
            User selectedUser = SelectedUser;
            _matchesListView.BeginUpdate();
            _matchesListView.Items.Clear();
            if (_app.PresenceMgr.IsOpen) {
                foreach (User user in _app.PresenceMgr.Users) {
                    OnUserAdded(user);
                }
                SelectedUser = selectedUser;
            }
            _matchesListView.EndUpdate();
        }

        /// <summary>
        /// Produces "All" at index 0, the divider at index 1 when any profiles exist, then the
        /// profiles in name order, and selects the entry matching PresenceMgr.MatchProfileID.
        /// </summary>
        private void ReloadProfileComboBox() {
            MatchProfileComboBoxItem item;
            MatchProfileComboBoxItem selectedItem = null;
            _matchProfileComboBox.BeginUpdate();
            _matchProfileComboBox.Items.Clear();
            // Sorting is on only while profiles are added; it is switched off before the inserts
            // so "All" and the divider keep their fixed top positions.
            _matchProfileComboBox.Sorted = true;
            foreach (Profile profile in _app.DataMgr.Profiles) {
                item = new MatchProfileComboBoxItem(profile.Name, profile.ID);
                _matchProfileComboBox.Items.Add(item);
                if (_app.PresenceMgr.MatchProfileID == profile.ID) {
                    selectedItem = item;
                }
            }
            _matchProfileComboBox.Sorted = false;
            item = new MatchProfileComboBoxItem("All", Profile.InvalidProfileID);
            _matchProfileComboBox.Items.Insert(0, item);
            // InvalidProfileID means no profile filter, which "All" represents.
            if (_app.PresenceMgr.MatchProfileID == Profile.InvalidProfileID) {
                selectedItem = item;
            }
            if (_app.DataMgr.Profiles.Count != 0) {
                string separator = StringUtils.StringFromChars(MatchProfileComboBoxSeparatorSymbol, 10);
                item = new MatchProfileComboBoxItem(separator, Profile.InvalidProfileID);
                _matchProfileComboBox.Items.Insert(MatchProfileComboBoxSeparatorIndex, item);
            }
            // If the current ID matches no profile, selectedItem is null and nothing is selected.
            _matchProfileComboBox.SelectedItem = selectedItem;
            _matchProfileComboBox.EndUpdate();
        }

        /// <summary>
        /// Shows visible rows against all known users, for example "3 of 5 users" or "1 of 1 user",
        /// and blanks the label when no users are known.
        /// </summary>
        private void UpdateMatchesCountLabels() {
            int userCount = _app.PresenceMgr.Users.Count;
            if (userCount != 0) {
                _matchesCountLabel.Text = string.Format("{0} of {1} user{2}", _matchesListView.Items.Count, userCount, userCount == 1 ? "" : "s");
            } else {
                _matchesCountLabel.Text = "";
            }
        }

        private string GetUserBalloonTitle(User user) {
            if (user.FullName.Length != 0) {
                return user.FullName + " nearby";
            }
            return "Valsaza user nearby";
        }

        /// <summary>
        /// Friends use the friends setting even when they also have matches; others are split by
        /// whether their score is above zero.
        /// </summary>
        private bool IsNotificationEnabledForUser(User user) {
            if (user.IsFriend) {
                return _app.SettingsMgr.ShowFriendsNotifications;
            }
            if (user.TotalScore > 0) {
                return _app.SettingsMgr.ShowUsersWithMatchesNotifications;
            }
            return _app.SettingsMgr.ShowUsersWithoutMatchesNotifications;
        }

        /// <summary>
        /// Non-friends get lines for shared profiles and shared friends, each fitted to the given
        /// width; everyone gets a tag line fitted to MaxBalloonTextWidth. Line breaks go only
        /// between non-empty parts, so a friend without a tag line yields an empty string.
        /// </summary>
        private string GetUserToolTipText(User user, int width) {
            StringBuilder text = new StringBuilder();
            if (!user.IsFriend) {
                if (user.SharedProfiles.Count != 0) {
                    StringBuilder profiles = new StringBuilder("Profiles: ");
                    string separator = "";
                    foreach (Profile profile in user.SharedProfiles) {
                        profiles.Append(separator + profile.Name);
                        separator = ", ";
                    }
                    text.Append(StringUtils.FitString(profiles.ToString(), this, width, Font.Height));
                }
                if (user.SharedFriends.Count != 0) {
                    StringBuilder friends = new StringBuilder("Friends: ");
                    string separator = "";
                    foreach (Friend friend in user.SharedFriends) {
                        friends.Append(separator + friend.Name);
                        separator = ", ";
                    }
                    if (text.Length != 0) {
                        text.Append(StringUtils.NewLine);
                    }
                    text.Append(StringUtils.FitString(friends.ToString(), this, width, Font.Height));
                }
            }
            if (!StringUtils.IsNullOrEmpty(user.TagLine)) {
                if (text.Length != 0) {
                    text.Append(StringUtils.NewLine);
                }
                text.Append("Tag line: ");
                text.Append(StringUtils.FitString(user.TagLine, this, MaxBalloonTextWidth, Font.Height));
            }
            return text.ToString();
        }

        /// <summary>
        /// Hides blocked users, users outside the chosen group, and users excluded by either side's
        /// availability threshold.
        /// </summary>
        private bool IsVisibleUser(User user) {
            if (_app.DataMgr.IsBlockedUserID(user.ID)) {
                return false;
            }
            int ownProfileId = _app.PresenceMgr.MatchProfileID;
            // If only one side chose a group, that group is used; if both chose different groups
            // the user is hidden. The chosen profile must exist and hold a match record for the
            // user.
            if (ownProfileId != Profile.InvalidProfileID || user.MatchProfileID != Profile.InvalidProfileID) {
                int profileId;
                if (ownProfileId == Profile.InvalidProfileID) {
                    profileId = user.MatchProfileID;
                } else if (user.MatchProfileID == Profile.InvalidProfileID) {
                    profileId = ownProfileId;
                } else {
                    if (ownProfileId != user.MatchProfileID) {
                        return false;
                    }
                    profileId = user.MatchProfileID;
                }
                Profile profile = _app.DataMgr.GetProfileByID(profileId);
                if (profile == null || profile.GetMatchRecordForID(user.ID) == null) {
                    return false;
                }
            }
            // Example: own threshold 3, user's threshold 5, score 4 passes 4 >= 3 but fails 4 >=
            // 5, so the user is hidden; BlockAllAvailability on either side hides everyone.
            int availability = _isDraggingAvailabilityTrackBar ? _availabilityTrackBar.Value : _app.PresenceMgr.Availability;
            return availability != SettingsMgr.BlockAllAvailability
                && user.Availability != SettingsMgr.BlockAllAvailability
                && user.TotalScore >= availability
                && user.TotalScore >= user.Availability;
        }

        /// <summary>
        /// Assigning a new sorter makes the ListView re-sort its rows straight away.
        /// </summary>
        private void SetMatchesListViewSortColumnIndex(int index) {
            _matchesListView.ListViewItemSorter = new MatchesListViewSorter(index, _matchesListViewItemIsDescending[index]);
        }

        private void DoMatchesStatusDialog() {
            int totalMatches = _app.DataMgr.TotalMatches;
            int friendCount = _app.DataMgr.Friends.Count;
            int friendsOfFriendsCount = 0;
            // Friend-of-friend IDs are summed per friend, so an ID listed by two friends is
            // counted twice.
            foreach (Friend friend in _app.DataMgr.Friends) {
                friendsOfFriendsCount += friend.FriendOfFriendIDs.Length;
            }
            string message = string.Format(
                "Valsaza has found {0} profile{1} with matches for your profiles.  You currently have {2} friend{3} and {4} friend{5} of friends.",
                totalMatches, totalMatches == 1 ? "" : "s",
                friendCount, friendCount == 1 ? "" : "s",
                friendsOfFriendsCount, friendsOfFriendsCount == 1 ? "" : "s");
            MessageBox.Show(this, message, App.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Process.Start hands the URL to the shell's default handler; a Win32Exception, such as
        /// when no browser or mail client is registered, is logged and shown as an error chosen by
        /// the URL scheme.
        /// </summary>
        private void OpenUrl(string url) {
            try {
                System.Diagnostics.Process.Start(url);
            } catch (Win32Exception ex) {
                _logger.Debug(new ExceptionInfo(ex));
                string message;
                if (url.StartsWith("mailto:")) {
                    message = _app.ResourceMgr.GetString("EmailerLaunchError");
                } else {
                    message = _app.ResourceMgr.GetString("BrowserLaunchError");
                }
                MessageBox.Show(this, message, App.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Builds and wires every control with layout suspended until the end. Docking runs from
        /// the last-added form control back to the first, so the status bar, banner, visibility
        /// panel and splitter stack up from the bottom, the toolbar and presence panel stack down
        /// from the top, and the matches panel fills the rest. The slider range set here is
        /// replaced in OnLoad.
        /// </summary>
        private void InitializeComponent() {
            components = new Container();
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(MainForm));
            _mainStatusBar = new StatusBar();
            _dataStatusBarPanel = new StatusBarPanel();
            _jabberStatusBarPanel = new StatusBarPanel();
            _leftSpacerStatusBarPanel = new StatusBarPanel();
            _mainStatusBarPanel = new StatusBarPanel();
            _rightSpacerStatusBarPanel = new StatusBarPanel();
            _matchesStatusBarPanel = new StatusBarPanel();
            _mainMenu = new MainMenu();
            _fileMenuItem = new MenuItem();
            _syncMenuItem = new MenuItem();
            _exitMenuItem = new MenuItem();
            _userMenuItem = new MenuItem();
            _revealMenuItem = new MenuItem();
            _chatMenuItem = new MenuItem();
            _blockMenuItem = new MenuItem();
            _separatorUserMenuItem = new MenuItem();
            _unblockAllMenuItem = new MenuItem();
            _presenceMenuItem = new MenuItem();
            _proximityMenuItem = new MenuItem();
            _locationMenuItem = new MenuItem();
            _toolsMenuItem = new MenuItem();
            _accountMenuItem = new MenuItem();
            _optionsMenuItem = new MenuItem();
            _helpMenuItem = new MenuItem();
            _valsazaHelpMenuItem = new MenuItem();
            _supportMenuItem = new MenuItem();
            _feedbackMenuItem = new MenuItem();
            _aboutMenuItem = new MenuItem();
            _mainToolBar = new ToolBar();
            _syncToolBarButton = new ToolBarButton();
            _separator1ToolBarButton = new ToolBarButton();
            _revealToolBarButton = new ToolBarButton();
            _chatToolBarButton = new ToolBarButton();
            _mainToolBarImageList = new ImageList(components);
            _presencePanel = new Panel();
            _tagLineTextBox = new TextBox();
            _presenceGroupBox = new GroupBox();
            _nameButton = new Button();
            _tagLineButton = new Button();
            _nameTextBox = new TextBox();
            _bannerPictureBox = new PictureBox();
            _matchesPanel = new Panel();
            _emptyListLinkLabel = new LinkLabel();
            _matchesListView = new ListView();
            _matchesTimeColumnHeader = new ColumnHeader();
            _matchesNameColumnHeader = new ColumnHeader();
            _matchesRelevanceColumnHeader = new ColumnHeader();
            _matchesTagLineColumnHeader = new ColumnHeader();
            _userContextMenu = new ContextMenu();
            _chatUserMenuItem = new MenuItem();
            _blockUserMenuItem = new MenuItem();
            _matchesHeaderPanel = new Panel();
            _matchesPeopleLabel = new Label();
            _matchesCountLabel = new Label();
            _visibilityPanel = new Panel();
            _visibilityGroupBox = new GroupBox();
            _availabilityPanel = new Panel();
            _availabilityTrackBar = new TrackBar();
            _acceptAllLabel = new Label();
            _blockAllLabel = new Label();
            _matchProfilePanel = new Panel();
            _matchProfileLabel = new Label();
            _matchProfileComboBox = new ComboBox();
            _notifyIcon = new NotifyIcon(components);
            _notifyIconTimer = new Timer(components);
            _mainStatusBarTimer = new Timer(components);
            _bannerTimer = new Timer(components);
            _mainSplitter = new Splitter();
            _mainToolTip = new ToolTip(components);
            ((ISupportInitialize)_dataStatusBarPanel).BeginInit();
            ((ISupportInitialize)_jabberStatusBarPanel).BeginInit();
            ((ISupportInitialize)_leftSpacerStatusBarPanel).BeginInit();
            ((ISupportInitialize)_mainStatusBarPanel).BeginInit();
            ((ISupportInitialize)_rightSpacerStatusBarPanel).BeginInit();
            ((ISupportInitialize)_matchesStatusBarPanel).BeginInit();
            _presencePanel.SuspendLayout();
            _presenceGroupBox.SuspendLayout();
            _matchesPanel.SuspendLayout();
            _matchesHeaderPanel.SuspendLayout();
            _visibilityPanel.SuspendLayout();
            _visibilityGroupBox.SuspendLayout();
            _availabilityPanel.SuspendLayout();
            ((ISupportInitialize)_availabilityTrackBar).BeginInit();
            _matchProfilePanel.SuspendLayout();
            SuspendLayout();
            //
            // _mainStatusBar
            //
            _mainStatusBar.Location = new Point(0, 494);
            _mainStatusBar.Name = "_mainStatusBar";
            _mainStatusBar.Panels.AddRange(new StatusBarPanel[] {
                _dataStatusBarPanel,
                _jabberStatusBarPanel,
                _leftSpacerStatusBarPanel,
                _mainStatusBarPanel,
                _rightSpacerStatusBarPanel,
                _matchesStatusBarPanel});
            _mainStatusBar.ShowPanels = true;
            _mainStatusBar.Size = new Size(488, 20);
            _mainStatusBar.TabIndex = 1;
            _mainStatusBar.PanelClick += new StatusBarPanelClickEventHandler(OnMainStatusBarPanelClick);
            //
            // _dataStatusBarPanel
            //
            _dataStatusBarPanel.BorderStyle = StatusBarPanelBorderStyle.None;
            _dataStatusBarPanel.MinWidth = 18;
            _dataStatusBarPanel.Width = 18;
            //
            // _jabberStatusBarPanel
            //
            _jabberStatusBarPanel.BorderStyle = StatusBarPanelBorderStyle.None;
            _jabberStatusBarPanel.MinWidth = 18;
            _jabberStatusBarPanel.Width = 18;
            //
            // _leftSpacerStatusBarPanel
            //
            _leftSpacerStatusBarPanel.MinWidth = 4;
            _leftSpacerStatusBarPanel.Width = 4;
            //
            // _mainStatusBarPanel
            //
            _mainStatusBarPanel.AutoSize = StatusBarPanelAutoSize.Spring;
            _mainStatusBarPanel.BorderStyle = StatusBarPanelBorderStyle.None;
            _mainStatusBarPanel.Width = 328;
            //
            // _rightSpacerStatusBarPanel
            //
            _rightSpacerStatusBarPanel.MinWidth = 4;
            _rightSpacerStatusBarPanel.Width = 4;
            //
            // _matchesStatusBarPanel
            //
            _matchesStatusBarPanel.BorderStyle = StatusBarPanelBorderStyle.None;
            //
            // _mainMenu
            //
            _mainMenu.MenuItems.AddRange(new MenuItem[] {
                _fileMenuItem,
                _userMenuItem,
                _presenceMenuItem,
                _toolsMenuItem,
                _helpMenuItem});
            //
            // _fileMenuItem
            //
            _fileMenuItem.Index = 0;
            _fileMenuItem.MenuItems.AddRange(new MenuItem[] {
                _syncMenuItem,
                _exitMenuItem});
            _fileMenuItem.Text = "&File";
            _fileMenuItem.Popup += new EventHandler(OnFileMenuPopup);
            //
            // _syncMenuItem
            //
            _syncMenuItem.Index = 0;
            _syncMenuItem.Text = "&Sync";
            _syncMenuItem.Popup += new EventHandler(OnFileMenuPopup);
            _syncMenuItem.Click += new EventHandler(OnSyncMenuItemClick);
            //
            // _exitMenuItem
            //
            _exitMenuItem.Index = 1;
            _exitMenuItem.Text = "E&xit\tAlt-F4";
            _exitMenuItem.Click += new EventHandler(OnExitMenuItemClick);
            //
            // _userMenuItem
            //
            _userMenuItem.Index = 1;
            _userMenuItem.MenuItems.AddRange(new MenuItem[] {
                _revealMenuItem,
                _chatMenuItem,
                _blockMenuItem,
                _separatorUserMenuItem,
                _unblockAllMenuItem});
            _userMenuItem.Text = "&User";
            _userMenuItem.Popup += new EventHandler(OnUserMenuPopup);
            //
            // _revealMenuItem
            //
            _revealMenuItem.Index = 0;
            _revealMenuItem.Text = "&Discover";
            _revealMenuItem.Click += new EventHandler(OnRevealMenuItemClick);
            //
            // _chatMenuItem
            //
            _chatMenuItem.Index = 1;
            _chatMenuItem.Text = "&Meet";
            _chatMenuItem.Click += new EventHandler(OnChatMenuItemClick);
            //
            // _blockMenuItem
            //
            _blockMenuItem.Index = 2;
            _blockMenuItem.Text = "&Block";
            _blockMenuItem.Click += new EventHandler(OnBlockMenuItemClick);
            //
            // _separatorUserMenuItem
            //
            _separatorUserMenuItem.Index = 3;
            _separatorUserMenuItem.Text = "-";
            //
            // _unblockAllMenuItem
            //
            _unblockAllMenuItem.Index = 4;
            _unblockAllMenuItem.Text = "&Unblock All";
            _unblockAllMenuItem.Click += new EventHandler(OnUnblockAllMenuItemClick);
            //
            // _presenceMenuItem
            //
            _presenceMenuItem.Index = 2;
            _presenceMenuItem.MenuItems.AddRange(new MenuItem[] {
                _proximityMenuItem,
                _locationMenuItem});
            _presenceMenuItem.Text = "&Presence";
            _presenceMenuItem.Popup += new EventHandler(OnPresenceMenuPopup);
            //
            // _proximityMenuItem
            //
            _proximityMenuItem.Index = 0;
            _proximityMenuItem.Text = "&Enter Proximity Mode";
            _proximityMenuItem.Click += new EventHandler(OnProximityModeMenuItemClick);
            //
            // _locationMenuItem
            //
            _locationMenuItem.Index = 1;
            _locationMenuItem.Text = "&Location...";
            _locationMenuItem.Click += new EventHandler(OnLocationMenuItemClick);
            //
            // _toolsMenuItem
            //
            _toolsMenuItem.Index = 3;
            _toolsMenuItem.MenuItems.AddRange(new MenuItem[] {
                _accountMenuItem,
                _optionsMenuItem});
            _toolsMenuItem.Text = "&Tools";
            _toolsMenuItem.Popup += new EventHandler(OnToolsMenuPopup);
            //
            // _accountMenuItem
            //
            _accountMenuItem.Index = 0;
            _accountMenuItem.Text = "&Account...";
            _accountMenuItem.Click += new EventHandler(OnMyAccountMenuItemClick);
            //
            // _optionsMenuItem
            //
            _optionsMenuItem.Index = 1;
            _optionsMenuItem.Text = "&Options...";
            _optionsMenuItem.Click += new EventHandler(OnOptionsMenuItemClick);
            //
            // _helpMenuItem
            //
            _helpMenuItem.Index = 4;
            _helpMenuItem.MenuItems.AddRange(new MenuItem[] {
                _valsazaHelpMenuItem,
                _supportMenuItem,
                _feedbackMenuItem,
                _aboutMenuItem});
            _helpMenuItem.Text = "&Help";
            _helpMenuItem.Popup += new EventHandler(OnHelpMenuPopup);
            //
            // _valsazaHelpMenuItem
            //
            _valsazaHelpMenuItem.Index = 0;
            _valsazaHelpMenuItem.Text = "&Valsaza Help...";
            _valsazaHelpMenuItem.Click += new EventHandler(OnValsazaHelpMenuItemClick);
            //
            // _supportMenuItem
            //
            _supportMenuItem.Index = 1;
            _supportMenuItem.Text = "Email &Support...";
            _supportMenuItem.Click += new EventHandler(OnSupportMenuItemClick);
            //
            // _feedbackMenuItem
            //
            _feedbackMenuItem.Index = 2;
            _feedbackMenuItem.Text = "Email &Feedback...";
            _feedbackMenuItem.Click += new EventHandler(OnFeedbackMenuItemClick);
            //
            // _aboutMenuItem
            //
            _aboutMenuItem.Index = 3;
            _aboutMenuItem.Text = "&About Valsaza...";
            _aboutMenuItem.Click += new EventHandler(OnAboutMenuItemClick);
            //
            // _mainToolBar
            //
            _mainToolBar.Appearance = ToolBarAppearance.Flat;
            _mainToolBar.Buttons.AddRange(new ToolBarButton[] {
                _syncToolBarButton,
                _separator1ToolBarButton,
                _revealToolBarButton,
                _chatToolBarButton});
            _mainToolBar.ButtonSize = new Size(31, 36);
            _mainToolBar.DropDownArrows = true;
            _mainToolBar.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            _mainToolBar.ImageList = _mainToolBarImageList;
            _mainToolBar.Location = new Point(0, 0);
            _mainToolBar.Name = "_mainToolBar";
            _mainToolBar.ShowToolTips = true;
            _mainToolBar.Size = new Size(488, 58);
            _mainToolBar.TabIndex = 0;
            _mainToolBar.ButtonClick += new ToolBarButtonClickEventHandler(OnMainToolBarButtonClick);
            //
            // _syncToolBarButton
            //
            _syncToolBarButton.ImageIndex = 0;
            _syncToolBarButton.Text = "Sync";
            _syncToolBarButton.ToolTipText = "Sync with the Valsaza server to get your latest matches.";
            //
            // _separator1ToolBarButton
            //
            _separator1ToolBarButton.Style = ToolBarButtonStyle.Separator;
            //
            // _revealToolBarButton
            //
            _revealToolBarButton.ImageIndex = 1;
            _revealToolBarButton.Style = ToolBarButtonStyle.ToggleButton;
            _revealToolBarButton.Text = "Discover";
            _revealToolBarButton.ToolTipText = "Discover what you share in common with another user.";
            //
            // _chatToolBarButton
            //
            _chatToolBarButton.ImageIndex = 2;
            _chatToolBarButton.Text = "Meet";
            _chatToolBarButton.ToolTipText = "Chat with this user to meet up in person.";
            //
            // _mainToolBarImageList
            //
            _mainToolBarImageList.ColorDepth = ColorDepth.Depth24Bit;
            _mainToolBarImageList.ImageSize = new Size(32, 32);
            _mainToolBarImageList.ImageStream = (ImageListStreamer)resources.GetObject("_mainToolBarImageList.ImageStream");
            _mainToolBarImageList.TransparentColor = Color.White;
            //
            // _presencePanel
            //
            _presencePanel.Controls.Add(_tagLineTextBox);
            _presencePanel.Controls.Add(_presenceGroupBox);
            _presencePanel.Dock = DockStyle.Top;
            _presencePanel.DockPadding.Bottom = 4;
            _presencePanel.DockPadding.Left = 2;
            _presencePanel.DockPadding.Right = 2;
            _presencePanel.ImeMode = ImeMode.Off;
            _presencePanel.Location = new Point(0, 58);
            _presencePanel.Name = "_presencePanel";
            _presencePanel.Size = new Size(488, 51);
            _presencePanel.TabIndex = 1;
            //
            // _tagLineTextBox
            //
            _tagLineTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _tagLineTextBox.BorderStyle = BorderStyle.None;
            _tagLineTextBox.Location = new Point(74, 22);
            _tagLineTextBox.Name = "_tagLineTextBox";
            _tagLineTextBox.ReadOnly = true;
            _tagLineTextBox.Size = new Size(260, 14);
            _tagLineTextBox.TabIndex = 2;
            _tagLineTextBox.Text = "";
            _tagLineTextBox.Layout += new LayoutEventHandler(OnTagLineTextBoxLayout);
            //
            // _presenceGroupBox
            //
            _presenceGroupBox.Controls.Add(_nameButton);
            _presenceGroupBox.Controls.Add(_tagLineButton);
            _presenceGroupBox.Controls.Add(_nameTextBox);
            _presenceGroupBox.Dock = DockStyle.Fill;
            _presenceGroupBox.FlatStyle = FlatStyle.System;
            _presenceGroupBox.Location = new Point(2, 0);
            _presenceGroupBox.Name = "_presenceGroupBox";
            _presenceGroupBox.Size = new Size(484, 47);
            _presenceGroupBox.TabIndex = 1;
            _presenceGroupBox.TabStop = false;
            _presenceGroupBox.Text = "Presence";
            //
            // _nameButton
            //
            _nameButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _nameButton.FlatStyle = FlatStyle.System;
            _nameButton.ImageAlign = ContentAlignment.MiddleRight;
            _nameButton.Location = new Point(336, 18);
            _nameButton.Name = "_nameButton";
            _nameButton.Size = new Size(45, 22);
            _nameButton.TabIndex = 1;
            _nameButton.Text = "Name:";
            _mainToolTip.SetToolTip(_nameButton, "Broadcast your real name, Valsaza username, or remain anonymous.");
            _nameButton.Click += new EventHandler(OnNameButtonClick);
            //
            // _tagLineButton
            //
            _tagLineButton.FlatStyle = FlatStyle.System;
            _tagLineButton.ImageAlign = ContentAlignment.MiddleRight;
            _tagLineButton.Location = new Point(8, 18);
            _tagLineButton.Name = "_tagLineButton";
            _tagLineButton.Size = new Size(60, 22);
            _tagLineButton.TabIndex = 0;
            _tagLineButton.Text = "Tag Line:";
            _mainToolTip.SetToolTip(_tagLineButton, "Broadcast a tag line that will be visible to everyone nearby.");
            _tagLineButton.Click += new EventHandler(OnTagLineButtonClick);
            //
            // _nameTextBox
            //
            _nameTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _nameTextBox.BorderStyle = BorderStyle.None;
            _nameTextBox.Location = new Point(387, 22);
            _nameTextBox.Name = "_nameTextBox";
            _nameTextBox.ReadOnly = true;
            _nameTextBox.Size = new Size(89, 14);
            _nameTextBox.TabIndex = 3;
            _nameTextBox.Text = "";
            _nameTextBox.Layout += new LayoutEventHandler(OnNameTextBoxLayout);
            //
            // _bannerPictureBox
            //
            _bannerPictureBox.BackColor = Color.White;
            _bannerPictureBox.BorderStyle = BorderStyle.FixedSingle;
            _bannerPictureBox.Cursor = Cursors.Hand;
            _bannerPictureBox.Dock = DockStyle.Bottom;
            _bannerPictureBox.Location = new Point(0, 420);
            _bannerPictureBox.Name = "_bannerPictureBox";
            _bannerPictureBox.Size = new Size(488, 74);
            _bannerPictureBox.TabIndex = 3;
            _bannerPictureBox.TabStop = false;
            _bannerPictureBox.Click += new EventHandler(OnBannerPictureBoxClick);
            //
            // _matchesPanel
            //
            _matchesPanel.Controls.Add(_emptyListLinkLabel);
            _matchesPanel.Controls.Add(_matchesListView);
            _matchesPanel.Controls.Add(_matchesHeaderPanel);
            _matchesPanel.Dock = DockStyle.Fill;
            _matchesPanel.DockPadding.Bottom = 2;
            _matchesPanel.DockPadding.Left = 2;
            _matchesPanel.DockPadding.Right = 2;
            _matchesPanel.Location = new Point(0, 109);
            _matchesPanel.Name = "_matchesPanel";
            _matchesPanel.Size = new Size(488, 248);
            _matchesPanel.TabIndex = 4;
            //
            // _emptyListLinkLabel
            //
            _emptyListLinkLabel.BackColor = SystemColors.Window;
            _emptyListLinkLabel.Location = new Point(8, 48);
            _emptyListLinkLabel.Name = "_emptyListLinkLabel";
            _emptyListLinkLabel.Size = new Size(156, 16);
            _emptyListLinkLabel.TabIndex = 4;
            _emptyListLinkLabel.TabStop = true;
            _emptyListLinkLabel.Text = "Why am I not seeing anyone?";
            _emptyListLinkLabel.Visible = false;
            _emptyListLinkLabel.LinkClicked += new LinkLabelLinkClickedEventHandler(OnEmptyListLinkClicked);
            //
            // _matchesListView
            //
            _matchesListView.Columns.AddRange(new ColumnHeader[] {
                _matchesTimeColumnHeader,
                _matchesNameColumnHeader,
                _matchesRelevanceColumnHeader,
                _matchesTagLineColumnHeader});
            _matchesListView.ContextMenu = _userContextMenu;
            _matchesListView.Dock = DockStyle.Fill;
            _matchesListView.FullRowSelect = true;
            _matchesListView.HideSelection = false;
            _matchesListView.Location = new Point(2, 23);
            _matchesListView.MultiSelect = false;
            _matchesListView.Name = "_matchesListView";
            _matchesListView.Size = new Size(484, 223);
            _matchesListView.TabIndex = 0;
            _matchesListView.View = View.Details;
            _matchesListView.DoubleClick += new EventHandler(OnListViewItemDoubleClick);
            _matchesListView.ColumnClick += new ColumnClickEventHandler(OnMatchesListViewColumnClick);
            _matchesListView.MouseMove += new MouseEventHandler(OnListViewMouseMove);
            _matchesListView.MouseLeave += new EventHandler(OnListViewMouseLeave);
            _matchesListView.SelectedIndexChanged += new EventHandler(OnListViewSelectedIndexChanged);
            //
            // _matchesTimeColumnHeader
            //
            _matchesTimeColumnHeader.Text = "Found";
            //
            // _matchesNameColumnHeader
            //
            _matchesNameColumnHeader.Text = "Name";
            _matchesNameColumnHeader.Width = 120;
            //
            // _matchesRelevanceColumnHeader
            //
            _matchesRelevanceColumnHeader.Text = "Relevance";
            _matchesRelevanceColumnHeader.Width = 75;
            //
            // _matchesTagLineColumnHeader
            //
            _matchesTagLineColumnHeader.Text = "Tag Line";
            _matchesTagLineColumnHeader.Width = 165;
            //
            // _userContextMenu
            //
            _userContextMenu.MenuItems.AddRange(new MenuItem[] {
                _chatUserMenuItem,
                _blockUserMenuItem});
            _userContextMenu.Popup += new EventHandler(OnUserContextMenuPopup);
            //
            // _chatUserMenuItem
            //
            _chatUserMenuItem.Index = 0;
            _chatUserMenuItem.Text = "Chat";
            _chatUserMenuItem.Click += new EventHandler(OnChatMenuItemClick);
            //
            // _blockUserMenuItem
            //
            _blockUserMenuItem.Index = 1;
            _blockUserMenuItem.Text = "Block";
            _blockUserMenuItem.Click += new EventHandler(OnBlockMenuItemClick);
            //
            // _matchesHeaderPanel
            //
            _matchesHeaderPanel.Controls.Add(_matchesPeopleLabel);
            _matchesHeaderPanel.Controls.Add(_matchesCountLabel);
            _matchesHeaderPanel.Dock = DockStyle.Top;
            _matchesHeaderPanel.DockPadding.Bottom = 1;
            _matchesHeaderPanel.Location = new Point(2, 0);
            _matchesHeaderPanel.Name = "_matchesHeaderPanel";
            _matchesHeaderPanel.Size = new Size(484, 23);
            _matchesHeaderPanel.TabIndex = 3;
            //
            // _matchesPeopleLabel
            //
            _matchesPeopleLabel.FlatStyle = FlatStyle.Flat;
            _matchesPeopleLabel.Font = new Font("Tahoma", 8.25f, FontStyle.Bold, GraphicsUnit.Point, (byte)0);
            _matchesPeopleLabel.ImageAlign = ContentAlignment.BottomLeft;
            _matchesPeopleLabel.Location = new Point(0, 4);
            _matchesPeopleLabel.Name = "_matchesPeopleLabel";
            _matchesPeopleLabel.Size = new Size(87, 19);
            _matchesPeopleLabel.TabIndex = 0;
            _matchesPeopleLabel.Text = "People Nearby";
            //
            // _matchesCountLabel
            //
            _matchesCountLabel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _matchesCountLabel.FlatStyle = FlatStyle.Flat;
            _matchesCountLabel.Font = new Font("Tahoma", 8.25f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            _matchesCountLabel.Location = new Point(388, 4);
            _matchesCountLabel.Name = "_matchesCountLabel";
            _matchesCountLabel.Size = new Size(88, 19);
            _matchesCountLabel.TabIndex = 1;
            _matchesCountLabel.TextAlign = ContentAlignment.TopRight;
            //
            // _visibilityPanel
            //
            _visibilityPanel.Controls.Add(_visibilityGroupBox);
            _visibilityPanel.Dock = DockStyle.Bottom;
            _visibilityPanel.DockPadding.Bottom = 2;
            _visibilityPanel.DockPadding.Left = 2;
            _visibilityPanel.DockPadding.Right = 2;
            _visibilityPanel.DockPadding.Top = 4;
            _visibilityPanel.Location = new Point(0, 360);
            _visibilityPanel.Name = "_visibilityPanel";
            _visibilityPanel.Size = new Size(488, 60);
            _visibilityPanel.TabIndex = 2;
            //
            // _visibilityGroupBox
            //
            _visibilityGroupBox.Controls.Add(_availabilityPanel);
            _visibilityGroupBox.Controls.Add(_matchProfilePanel);
            _visibilityGroupBox.Dock = DockStyle.Fill;
            _visibilityGroupBox.FlatStyle = FlatStyle.System;
            _visibilityGroupBox.Location = new Point(2, 4);
            _visibilityGroupBox.Name = "_visibilityGroupBox";
            _visibilityGroupBox.Size = new Size(484, 54);
            _visibilityGroupBox.TabIndex = 0;
            _visibilityGroupBox.TabStop = false;
            _visibilityGroupBox.Text = "Visibility";
            //
            // _availabilityPanel
            //
            _availabilityPanel.Controls.Add(_availabilityTrackBar);
            _availabilityPanel.Controls.Add(_acceptAllLabel);
            _availabilityPanel.Controls.Add(_blockAllLabel);
            _availabilityPanel.Dock = DockStyle.Fill;
            _availabilityPanel.Location = new Point(3, 17);
            _availabilityPanel.Name = "_availabilityPanel";
            _availabilityPanel.Size = new Size(264, 34);
            _availabilityPanel.TabIndex = 5;
            //
            // _availabilityTrackBar
            //
            _availabilityTrackBar.Dock = DockStyle.Fill;
            _availabilityTrackBar.LargeChange = 1;
            _availabilityTrackBar.Location = new Point(40, 0);
            _availabilityTrackBar.Maximum = 11;
            _availabilityTrackBar.Name = "_availabilityTrackBar";
            _availabilityTrackBar.Size = new Size(176, 34);
            _availabilityTrackBar.TabIndex = 2;
            _mainToolTip.SetToolTip(_availabilityTrackBar, "Visible: See and be seen by everyone. Invisible: They can't see you, you can't see them.");
            _availabilityTrackBar.MouseUp += new MouseEventHandler(OnAvailabilityTrackBarMouseUp);
            _availabilityTrackBar.ValueChanged += new EventHandler(OnTrackBarValueChanged);
            _availabilityTrackBar.MouseDown += new MouseEventHandler(OnAvailabilityTrackBarMouseDown);
            //
            // _acceptAllLabel
            //
            _acceptAllLabel.Dock = DockStyle.Left;
            _acceptAllLabel.FlatStyle = FlatStyle.Flat;
            _acceptAllLabel.Location = new Point(0, 0);
            _acceptAllLabel.Name = "_acceptAllLabel";
            _acceptAllLabel.Size = new Size(40, 34);
            _acceptAllLabel.TabIndex = 0;
            _acceptAllLabel.Text = "Visible";
            _acceptAllLabel.TextAlign = ContentAlignment.MiddleCenter;
            _mainToolTip.SetToolTip(_acceptAllLabel, "See and be seen by all matched users nearby.");
            _acceptAllLabel.Click += new EventHandler(OnAcceptAllLabelClick);
            //
            // _blockAllLabel
            //
            _blockAllLabel.Dock = DockStyle.Right;
            _blockAllLabel.FlatStyle = FlatStyle.Flat;
            _blockAllLabel.Location = new Point(216, 0);
            _blockAllLabel.Name = "_blockAllLabel";
            _blockAllLabel.Size = new Size(48, 34);
            _blockAllLabel.TabIndex = 2;
            _blockAllLabel.Text = "Invisible";
            _blockAllLabel.TextAlign = ContentAlignment.MiddleCenter;
            _mainToolTip.SetToolTip(_blockAllLabel, "Filter all matched users nearby and disappear from their devices as well.");
            _blockAllLabel.Click += new EventHandler(OnBlockAllLabelClick);
            //
            // _matchProfilePanel
            //
            _matchProfilePanel.Controls.Add(_matchProfileLabel);
            _matchProfilePanel.Controls.Add(_matchProfileComboBox);
            _matchProfilePanel.Dock = DockStyle.Right;
            _matchProfilePanel.Location = new Point(267, 17);
            _matchProfilePanel.Name = "_matchProfilePanel";
            _matchProfilePanel.Size = new Size(214, 34);
            _matchProfilePanel.TabIndex = 6;
            //
            // _matchProfileLabel
            //
            _matchProfileLabel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _matchProfileLabel.FlatStyle = FlatStyle.Flat;
            _matchProfileLabel.Location = new Point(14, 0);
            _matchProfileLabel.Name = "_matchProfileLabel";
            _matchProfileLabel.Size = new Size(84, 34);
            _matchProfileLabel.TabIndex = 3;
            _matchProfileLabel.Text = "Group Filter:";
            _matchProfileLabel.TextAlign = ContentAlignment.MiddleRight;
            //
            // _matchProfileComboBox
            //
            _matchProfileComboBox.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _matchProfileComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            _matchProfileComboBox.Location = new Point(102, 6);
            _matchProfileComboBox.Name = "_matchProfileComboBox";
            _matchProfileComboBox.Size = new Size(108, 21);
            _matchProfileComboBox.TabIndex = 4;
            _mainToolTip.SetToolTip(_matchProfileComboBox, "Filter matches based on a selected group.");
            _matchProfileComboBox.SelectedIndexChanged += new EventHandler(OnMatchProfileComboBoxSelectedIndexChanged);
            //
            // _notifyIcon
            //
            _notifyIcon.Icon = (Icon)resources.GetObject("_notifyIcon.Icon");
            _notifyIcon.Text = "Valsaza";
            _notifyIcon.Visible = true;
            _notifyIcon.Click += new EventHandler(OnNotifyIconClick);
            //
            // _notifyIconTimer
            //
            _notifyIconTimer.Tick += new EventHandler(OnNotifyIconTimerTick);
            //
            // _mainStatusBarTimer
            //
            _mainStatusBarTimer.Tick += new EventHandler(OnMainStatusBarTimerTick);
            //
            // _bannerTimer
            //
            _bannerTimer.Interval = 60000;
            _bannerTimer.Tick += new EventHandler(OnBannerTimerTick);
            //
            // _mainSplitter
            //
            _mainSplitter.Dock = DockStyle.Bottom;
            _mainSplitter.Location = new Point(0, 357);
            _mainSplitter.Name = "_mainSplitter";
            _mainSplitter.Size = new Size(488, 3);
            _mainSplitter.TabIndex = 6;
            _mainSplitter.TabStop = false;
            //
            // MainForm
            //
            AutoScaleBaseSize = new Size(5, 14);
            ClientSize = new Size(488, 514);
            Controls.Add(_matchesPanel);
            Controls.Add(_presencePanel);
            Controls.Add(_mainToolBar);
            Controls.Add(_mainSplitter);
            Controls.Add(_visibilityPanel);
            Controls.Add(_bannerPictureBox);
            Controls.Add(_mainStatusBar);
            Font = new Font("Tahoma", 8.25f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            Icon = (Icon)resources.GetObject("$this.Icon");
            Menu = _mainMenu;
            Name = "MainForm";
            StartPosition = FormStartPosition.Manual;
            Text = "Valsaza";
            Resize += new EventHandler(OnResize);
            Closing += new CancelEventHandler(OnClosing);
            Load += new EventHandler(OnLoad);
            ((ISupportInitialize)_dataStatusBarPanel).EndInit();
            ((ISupportInitialize)_jabberStatusBarPanel).EndInit();
            ((ISupportInitialize)_leftSpacerStatusBarPanel).EndInit();
            ((ISupportInitialize)_mainStatusBarPanel).EndInit();
            ((ISupportInitialize)_rightSpacerStatusBarPanel).EndInit();
            ((ISupportInitialize)_matchesStatusBarPanel).EndInit();
            _presencePanel.ResumeLayout(false);
            _presenceGroupBox.ResumeLayout(false);
            _matchesPanel.ResumeLayout(false);
            _matchesHeaderPanel.ResumeLayout(false);
            _visibilityPanel.ResumeLayout(false);
            _visibilityGroupBox.ResumeLayout(false);
            _availabilityPanel.ResumeLayout(false);
            ((ISupportInitialize)_availabilityTrackBar).EndInit();
            _matchProfilePanel.ResumeLayout(false);
            ResumeLayout(false);
        }

        /// <summary>
        /// The order matters: the info form and sort flags must exist before anything touches the
        /// list, and the delegates must be created before SubscribeEvents, since subscribing null
        /// delegates would attach nothing.
        /// </summary>
        private void OnLoad(object sender, EventArgs e) {
            _userInfoForm = new UserInfoForm(_app);
            _userInfoForm.Owner = this;
            _matchesListViewItemIsDescending = new bool[_matchesListView.Columns.Count];
            // The Time column starts descending, so the newest users are listed first and the
            // first click on that header switches to oldest first.
            _matchesListViewItemIsDescending[(int)MatchesListViewColumns.Time] = true;
            SetMatchesListViewSortColumnIndex((int)MatchesListViewColumns.Time);
            _userAddedHandler = new PresenceMgr.UserAddedHandler(OnUserAdded);
            _userRemovedHandler = new PresenceMgr.UserRemovedHandler(OnUserRemoved);
            _userUpdatedHandler = new PresenceMgr.UserUpdatedHandler(OnUserUpdated);
            _availabilityChangedHandler = new PresenceMgr.AvailabilityChangedHandler(OnAvailabilityChanged);
            _matchProfileChangedHandler = new PresenceMgr.MatchProfileChangedHandler(OnMatchProfileChanged);
            _tagLineChangedHandler = new PresenceMgr.TagLineChangedHandler(OnTagLineChanged);
            _displayNameTypeChangedHandler = new PresenceMgr.DisplayNameTypeChangedHandler(OnDisplayNameTypeChanged);
            _jabberStateChangedHandler = new JabberMgr.StateChangedHandler(OnJabberStateChanged);
            SubscribeEvents();
            _availabilityTrackBar.Minimum = SettingsMgr.AcceptAllAvailability;
            _availabilityTrackBar.Maximum = SettingsMgr.BlockAllAvailability;
            // Integer division: a slider range of 25 would give a large step of 2.
            _availabilityTrackBar.LargeChange = (SettingsMgr.BlockAllAvailability - SettingsMgr.AcceptAllAvailability) / 10;
            _idleHandler = new EventHandler(OnIdle);
            Application.Idle += _idleHandler;
            _mainSplitter.Visible = false;
            if (!_app.IsDebug) {
                _jabberStatusBarPanel.MinWidth = 0;
                _jabberStatusBarPanel.Width = 0;
            }
            // An empty saved rectangle means no position has been stored yet, so the window is
            // centred.
            Rectangle bounds = _app.SettingsMgr.MainFormPos;
            if (!bounds.IsEmpty) {
                Location = new Point(bounds.Left, bounds.Top);
                Size = new Size(bounds.Width, bounds.Height);
            } else {
                CenterToScreen();
            }
        }

        private void OnClosing(object sender, CancelEventArgs e) {
            // Application.Exit raises Closing too, also after a failed App.Open closed the settings.
            if (_app.SettingsMgr.IsOpen) {
                _app.SettingsMgr.MainFormPos = Bounds;
                _app.SettingsMgr.InfoFormPos = _userInfoForm.Bounds;
                _app.SettingsMgr.InfoFormVisible = _userInfoForm.Visible;
            }
            // Unsubscribing keeps PresenceMgr and JabberMgr from calling into a closing form.
            UnsubscribeEvents();
            _app.ChatMgr.CloseAllChatForms();
            _userInfoForm.Dispose();
        }

        private void OnSyncMenuItemClick(object sender, EventArgs e) {
            // Syncing is refused only when proximity mode is on and the same adapter would have to
            // serve both; a click during a running sync is ignored.
            if (_app.NdisMgr.HasSeparateHotspotAndProximityAdapters || !_app.NdisMgr.IsAdHocMode) {
                if (!_app.SyncMgr.IsSyncing) {
                    _app.DoSyncDialog();
                }
            } else {
                MessageBox.Show(this, _app.ResourceMgr.GetString("AdHocSyncError"), App.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void OnExitMenuItemClick(object sender, EventArgs e) {
            // Exit raises Closing, so OnClosing still saves window positions.
            Application.Exit();
        }

        private void OnValsazaHelpMenuItemClick(object sender, EventArgs e) {
            _app.ShowHelp(this);
        }

        private void OnAboutMenuItemClick(object sender, EventArgs e) {
            using (AboutForm aboutForm = new AboutForm(_app)) {
                aboutForm.ShowDialog(this);
            }
        }

        private void OnRevealMenuItemClick(object sender, EventArgs e) {
            // OnIdle mirrors this visibility onto the Discover toolbar toggle.
            _userInfoForm.Visible = !_userInfoForm.Visible;
        }

        private void OnChatMenuItemClick(object sender, EventArgs e) {
            User user = SelectedUser;
            if (user != null) {
                _app.ChatMgr.StartChat(user, null);
            }
        }

        private void OnBlockMenuItemClick(object sender, EventArgs e) {
            User user = SelectedUser;
            // The user is blocked in DataMgr and the row removed directly; later rebuilds keep the
            // user hidden because IsVisibleUser checks the block list.
            if (user != null
                && MessageBox.Show(this, _app.ResourceMgr.GetString("BlockUserQuestion"), App.Name, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK) {
                _app.DataMgr.BlockUser(user);
                OnUserRemoved(user);
            }
        }

        private void OnUnblockAllMenuItemClick(object sender, EventArgs e) {
            if (MessageBox.Show(this, _app.ResourceMgr.GetString("UnblockAllUsersQuestion"), App.Name, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK) {
                _app.DataMgr.UnblockAllUsers();
                // Reload brings back previously blocked users that pass the other filters.
                Reload();
            }
        }

        private void OnProximityModeMenuItemClick(object sender, EventArgs e) {
            // Works as a toggle: when proximity mode is already on it exits without any prompt.
            if (_app.NdisMgr.IsAdHocMode) {
                _app.NdisMgr.ExitAdHocMode();
                return;
            }
            if (_app.SettingsMgr.ShowEnterProximityModeWarning) {
                OptionalMessageBoxForm warningForm = new OptionalMessageBoxForm(MessageBoxIcon.Warning, _app.ResourceMgr.GetString("EnterProximityModeWarning"), MessageBoxButtons.OKCancel);
                DialogResult result = warningForm.ShowDialog(this);
                // A checked "don't show again" box turns the warning off for later runs; the
                // dialog is disposed before the result is checked.
                _app.SettingsMgr.ShowEnterProximityModeWarning = !warningForm.SaveResponse;
                warningForm.Dispose();
                if (result != DialogResult.OK) {
                    return;
                }
            }
            using (AdHocConnectForm adHocConnectForm = new AdHocConnectForm(_app)) {
                adHocConnectForm.ShowDialog(this);
            }
        }

        /// <summary>
        /// The location chosen last in this run is kept by JabberMgr; "None" leaves the location's room.
        /// </summary>
        private void OnLocationMenuItemClick(object sender, EventArgs e) {
            // The dialog starts on the current location.
            LocationForm locationForm = new LocationForm(_app);
            locationForm.SelectedLocation = _app.JabberMgr.Location;
            if (locationForm.ShowDialog(this) == DialogResult.OK) {
                _app.JabberMgr.Location = "None".Equals(locationForm.SelectedLocation) ? null : locationForm.SelectedLocation;
            }
            locationForm.Dispose();
        }

        private void OnOptionsMenuItemClick(object sender, EventArgs e) {
            _app.DoOptionsDialog();
        }

        private void OnMyAccountMenuItemClick(object sender, EventArgs e) {
            // The account page is addressed by the user's ID as a query parameter on the
            // configured web server.
            string url = "https://" + _app.SettingsMgr.WebServer + "/web-site/Account.vm?user=" + _app.DataMgr.ValsazaID;
            OpenUrl(url);
        }

        private void OnFeedbackMenuItemClick(object sender, EventArgs e) {
            // A mailto URL opens the default mail client; without one, OpenUrl shows the emailer
            // error.
            OpenUrl("mailto:feedback@vendor.example");
        }

        private void OnSupportMenuItemClick(object sender, EventArgs e) {
            OpenUrl("mailto:support@vendor.example");
        }

        /// <summary>
        /// Toolbar buttons reuse the menu handlers so both routes apply the same checks.
        /// </summary>
        private void OnMainToolBarButtonClick(object sender, ToolBarButtonClickEventArgs e) {
            if (e.Button == _syncToolBarButton) {
                OnSyncMenuItemClick(sender, e);
            } else if (e.Button == _revealToolBarButton) {
                OnRevealMenuItemClick(sender, e);
            } else if (e.Button == _chatToolBarButton) {
                OnChatMenuItemClick(sender, e);
            }
        }

        private void OnMatchesListViewColumnClick(object sender, ColumnClickEventArgs e) {
            // Each click flips that column's own direction: Name starts ascending, so its first
            // click sorts descending, while Time's first click sorts ascending.
            _matchesListViewItemIsDescending[e.Column] = !_matchesListViewItemIsDescending[e.Column];
            SetMatchesListViewSortColumnIndex(e.Column);
        }

        private void OnListViewSelectedIndexChanged(object sender, EventArgs e) {
            _userInfoForm.User = SelectedUser;
        }

        private void OnListViewItemDoubleClick(object sender, EventArgs e) {
            User user = SelectedUser;
            if (user != null) {
                _app.ChatMgr.StartChat(user, null);
            }
        }

        private void OnAcceptAllLabelClick(object sender, EventArgs e) {
            _availabilityTrackBar.Value = _availabilityTrackBar.Minimum;
        }

        private void OnBlockAllLabelClick(object sender, EventArgs e) {
            _availabilityTrackBar.Value = _availabilityTrackBar.Maximum;
        }

        private void OnAvailabilityTrackBarMouseDown(object sender, MouseEventArgs e) {
            if (e.Button == MouseButtons.Left) {
                _isDraggingAvailabilityTrackBar = true;
            }
        }

        private void OnAvailabilityTrackBarMouseUp(object sender, MouseEventArgs e) {
            if (e.Button == MouseButtons.Left) {
                _isDraggingAvailabilityTrackBar = false;
                // Hands the final slider value to PresenceMgr once the drag ends.
                _app.PresenceMgr.Availability = _availabilityTrackBar.Value;
            }
        }

        /// <summary>
        /// During a drag the change only rebuilds the list as a preview; the value is committed on
        /// mouse up. Keyboard moves and label clicks write through at once.
        /// </summary>
        private void OnTrackBarValueChanged(object sender, EventArgs e) {
            if (_isDraggingAvailabilityTrackBar) {
                Reload();
            } else {
                _app.PresenceMgr.Availability = _availabilityTrackBar.Value;
            }
        }

        private void OnResize(object sender, EventArgs e) {
            if (WindowState == FormWindowState.Minimized) {
                // Minimizing hides the window from the taskbar; clicking the tray icon brings it
                // back.
                Hide();
            }
        }

        /// <summary>
        /// One-shot: after the green period, yellow means users are listed and red means the list
        /// is empty.
        /// </summary>
        private void OnNotifyIconTimerTick(object sender, EventArgs e) {
            if (_matchesListView.Items.Count == 0) {
                _notifyIcon.Icon = _redTrayIcon;
            } else {
                _notifyIcon.Icon = _yellowTrayIcon;
            }
            _notifyIconTimer.Enabled = false;
        }

        private void OnNotifyIconClick(object sender, EventArgs e) {
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        private void OnMainStatusBarTimerTick(object sender, EventArgs e) {
            _mainStatusBarPanel.Text = "";
            _mainStatusBarTimer.Enabled = false;
        }

        private void OnBannerPictureBoxClick(object sender, EventArgs e) {
            if (_bannerUrl != null) {
                OpenUrl(_bannerUrl);
            }
        }

        private void OnTagLineButtonClick(object sender, EventArgs e) {
            // PresenceMgr is updated only on OK; the new text reaches the box through
            // OnTagLineChanged. The dialog is disposed either way.
            TagLineForm tagLineForm = new TagLineForm();
            tagLineForm.TagLine = _app.PresenceMgr.TagLine;
            if (tagLineForm.ShowDialog(this) == DialogResult.OK) {
                Focus();
                _app.PresenceMgr.TagLine = tagLineForm.TagLine;
            }
            tagLineForm.Dispose();
        }

        private void OnFileMenuPopup(object sender, EventArgs e) {
            _syncMenuItem.Enabled = !_app.SyncMgr.IsSyncing;
        }

        private void OnUserMenuPopup(object sender, EventArgs e) {
            bool hasSelection = SelectedUser != null;
            _chatMenuItem.Enabled = hasSelection;
            _blockMenuItem.Enabled = hasSelection;
            _unblockAllMenuItem.Enabled = _app.DataMgr.NumBlockedUsers > 0;
        }

        private void OnUserContextMenuPopup(object sender, EventArgs e) {
            bool hasSelection = SelectedUser != null;
            _chatUserMenuItem.Enabled = hasSelection;
            _blockUserMenuItem.Enabled = hasSelection;
        }

        private void OnPresenceMenuPopup(object sender, EventArgs e) {
            // The item is disabled without a proximity adapter, and its text shows the action the
            // toggle handler will take.
            bool hasProximityAdapter = _app.NdisMgr.IsOpen && _app.NdisMgr.HasProximityAdapter;
            _proximityMenuItem.Enabled = hasProximityAdapter;
            if (hasProximityAdapter && _app.NdisMgr.IsAdHocMode) {
                _proximityMenuItem.Text = "&Exit Proximity Mode";
            } else {
                _proximityMenuItem.Text = "&Enter Proximity Mode";
            }
        }

        private void OnToolsMenuPopup(object sender, EventArgs e) {
        }

        private void OnHelpMenuPopup(object sender, EventArgs e) {
        }

        private void OnListViewMouseLeave(object sender, EventArgs e) {
            _mainToolTip.SetToolTip((ListView)sender, "");
        }

        /// <summary>
        /// Rebuilds the tooltip on every mouse move, fitted to the form's width; empty text hides
        /// it when no row is under the pointer.
        /// </summary>
        private void OnListViewMouseMove(object sender, MouseEventArgs e) {
            ListView listView = (ListView)sender;
            ListViewItem item = listView.GetItemAt(e.X, e.Y);
            if (item == null) {
                _mainToolTip.SetToolTip(listView, "");
                return;
            }
            User user = (User)item.Tag;
            _mainToolTip.SetToolTip(listView, GetUserToolTipText(user, Width));
        }

        /// <summary>
        /// The data and connection panels show help only while SyncMgr is open, the connection
        /// panel only in debug builds; the matches panel opens the totals dialog.
        /// </summary>
        private void OnMainStatusBarPanelClick(object sender, StatusBarPanelClickEventArgs e) {
            if (e.StatusBarPanel == _dataStatusBarPanel) {
                if (_app.SyncMgr.IsOpen) {
                    MessageBox.Show(this, _app.ResourceMgr.GetString("DataStatusInfo"), App.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            } else if (e.StatusBarPanel == _jabberStatusBarPanel) {
                if (_app.IsDebug && _app.SyncMgr.IsOpen) {
                    MessageBox.Show(this, _app.ResourceMgr.GetString("JabberStatusInfo"), App.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            } else if (e.StatusBarPanel == _matchesStatusBarPanel) {
                DoMatchesStatusDialog();
            }
        }

        /// <summary>
        /// FitString depends on the box's width, so the text is refitted whenever the box is laid
        /// out again.
        /// </summary>
        private void OnTagLineTextBoxLayout(object sender, LayoutEventArgs e) {
            _tagLineTextBox.Text = StringUtils.FitString(_app.PresenceMgr.TagLine, _tagLineTextBox);
        }

        private void OnNameTextBoxLayout(object sender, LayoutEventArgs e) {
            _nameTextBox.Text = StringUtils.FitString(_app.PresenceMgr.DisplayName, _nameTextBox);
        }

        /// <summary>
        /// Only the name type is stored; the shown name comes back through
        /// OnDisplayNameTypeChanged.
        /// </summary>
        private void OnNameButtonClick(object sender, EventArgs e) {
            DisplayNameForm displayNameForm = new DisplayNameForm(_app);
            displayNameForm.DisplayNameType = _app.PresenceMgr.DisplayNameType;
            if (displayNameForm.ShowDialog(this) == DialogResult.OK) {
                _app.PresenceMgr.DisplayNameType = displayNameForm.DisplayNameType;
            }
            displayNameForm.Dispose();
        }

        private void OnBannerTimerTick(object sender, EventArgs e) {
            // Advances cyclically once per timer interval: with 3 banners index 2 wraps to 0.
            _bannerIndex = (_bannerIndex + 1) % _bannerProfiles.Count;
            LoadBanner();
        }

        private void OnMatchProfileComboBoxSelectedIndexChanged(object sender, EventArgs e) {
            // Picking the divider rebuilds the combo box, which reselects the current group, so
            // the divider never stays selected.
            if (_matchProfileComboBox.SelectedIndex == MatchProfileComboBoxSeparatorIndex) {
                ReloadProfileComboBox();
                return;
            }
            // "All" carries InvalidProfileID, which clears the group filter.
            _app.PresenceMgr.MatchProfileID = ((MatchProfileComboBoxItem)_matchProfileComboBox.SelectedItem).ID;
        }

        private void OnEmptyListLinkClicked(object sender, LinkLabelLinkClickedEventArgs e) {
            string url = "http://" + _app.SettingsMgr.WebServer + "/web-site/Find.html";
            OpenUrl(url);
        }

        /// <summary>
        /// Orders rows by the chosen column of their User tags; descending order is produced by
        /// swapping the two operands, and an unknown column compares as equal.
        /// </summary>
        private class MatchesListViewSorter : IComparer {
            private int _columnIndex;
            private bool _isDescending;

            public MatchesListViewSorter(int columnIndex, bool isDescending) {
                _columnIndex = columnIndex;
                _isDescending = isDescending;
            }

            public int Compare(object left, object right) {
                User first;
                User second;
                if (_isDescending) {
                    first = (User)((ListViewItem)right).Tag;
                    second = (User)((ListViewItem)left).Tag;
                } else {
                    first = (User)((ListViewItem)left).Tag;
                    second = (User)((ListViewItem)right).Tag;
                }
                switch ((MatchesListViewColumns)_columnIndex) {
                case MatchesListViewColumns.Time:
                    return first.AddedTime.CompareTo(second.AddedTime);
                case MatchesListViewColumns.Name:
                    return first.FullName.CompareTo(second.FullName);
                case MatchesListViewColumns.Relevance:
                    return first.TotalScore.CompareTo(second.TotalScore);
                case MatchesListViewColumns.TagLine:
                    return first.TagLine.CompareTo(second.TagLine);
                default:
                    return 0;
                }
            }
        }

        /// <summary>
        /// ToString supplies the text the combo box displays, while ID is what the selection
        /// handler hands to PresenceMgr.
        /// </summary>
        private class MatchProfileComboBoxItem {
            private string _name;
            private int _id;

            public MatchProfileComboBoxItem(string name, int id) {
                _name = name;
                _id = id;
            }

            public string Name {
                get { return _name; }
            }

            public int ID {
                get { return _id; }
            }

            public override string ToString() {
                return Name;
            }
        }

        /// <summary>
        /// Values equal the column indices in the order the columns are added in
        /// InitializeComponent.
        /// </summary>
        private enum MatchesListViewColumns {
            Time = 0,
            Name = 1,
            Relevance = 2,
            TagLine = 3,
        }
    }
}
