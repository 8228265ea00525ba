/*
 * Shows one record and lets the user view, edit, create, duplicate, share and delete it, talking
 * to the web service and, when offline mode is on, to a local store. ShowRecord loads a fresh
 * record as OriginalRecord and binds a copy as CurrentRecord. Editing changes only CurrentRecord,
 * while the DeletedFields, DeletedTags and DeletedAttachments lists collect removals. SaveRecord
 * checks the input, creates or updates the record through a series of service calls, reloads it
 * and reports back through the static callbacks object. PrepareEditView must run before an edit,
 * because it clears the delete lists, fills the share lists and appends the empty tag slot that
 * CreateNewTag fills.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;

using Newtonsoft.Json.Linq;

using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Collections.ObjectModel;
using System.Windows.Controls.Primitives;
using SyvaRa.DataObjects;
using MahApps.Metro.Controls;

namespace SyvaRa.Custom
{
    /// <summary>
    /// Interaction logic for RecordDetailsControl.xaml
    /// </summary>
    public partial class RecordDetailsControl : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private bool _IsEditing;
        /// <summary>
        /// Most handlers branch on this flag. While it is true, share selections and a type change
        /// only alter CurrentRecord locally until the save, and the favourite toggle is ignored.
        /// While it is false, share selections go to the service at once and a type change replaces
        /// the fields.
        /// </summary>
        public bool IsEditing
        {
            get { return _IsEditing; }
            set
            {
                _IsEditing = value;
                OnPropertyChanged("IsEditing");
            }
        }

        private bool _IsEditModeOn = false;
        public bool IsEditModeOn
        {
            get
            {
                return _IsEditModeOn;
            }

            set
            {
                _IsEditModeOn = value;
                OnPropertyChanged("IsEditModeOn");
                // EditTypeTitle is computed and has no setter, so its change is raised here
                // alongside the flag; without it the bound title would keep showing the old word.
                OnPropertyChanged("EditTypeTitle");
            }
        }

        public string EditTypeTitle
        {
            get {
                if (IsEditModeOn)
                    return "Edit";
                else
                    return "Add";
            }
        }

        /// <summary>
        /// Bindings listen by name, so each string passed here must match a property name exactly;
        /// a mismatched name is simply never picked up by the view.
        /// </summary>
        protected void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        private string _dueDateTitle;

        public string DueDateTitle
        {
            get { return _dueDateTitle; }
            set
            {
                _dueDateTitle = value;
                OnPropertyChanged("DueDateTitle");
            }
        }


        
        /// <summary>
        /// Local file path chosen in IconBtn_Click; SaveRecord uploads it only while
        /// IsIconChangedByUser is set.
        /// </summary>
        public string CurrentIconPath = "";
        /// <summary>
        /// Text form of an icon picked from the suggestions; SaveRecord sends it with
        /// UpdateRecordCDNIcon while IsIconChangedByAPI is set.
        /// </summary>
        private string RecordIconUri = "";
        /// <summary>
        /// Both flags are cleared when a record is shown and in PrepareEditView. SaveRecord checks
        /// the API flag first, so when both are set the suggested icon wins.
        /// </summary>
        public bool IsIconChangedByUser = false;
        public bool IsIconChangedByAPI = false;
        /// <summary>
        /// Last description text sent to the icon lookup, so retyping the same text does not start
        /// another lookup.
        /// </summary>
        private string LastDescription = "";

        private int _currentTypeIndex = 0;
        /// <summary>
        /// Reset to -1 on load and in PrepareEditView, and set from TypesCombo_SelectionChanged.
        /// IsRecordModified counts any difference between this value and TypesCombo.SelectedIndex
        /// as a change; for example, -1 against a combo showing index 2 reports the record as
        /// modified.
        /// </summary>
        public int CurrentTypeIndex
        {
            get { return _currentTypeIndex; }
            set
            {
                _currentTypeIndex = value;
                OnPropertyChanged("CurrentTypeIndex");
            }
        }

        /// <summary>
        /// Baseline for change detection, and a null value marks a record that was never saved. In
        /// that case IsRecordModified returns true, SaveRecord takes the create path and
        /// OnSaveRecordSuccess is told the record is new.
        /// </summary>
        private Record OriginalRecord;

        /// <summary>
        /// Single collection reused for both member and team suggestions. It is cleared on every
        /// keystroke and when the popup closes, and rebound to SuggestionListbox whenever it is
        /// non-empty.
        /// </summary>
        ObservableCollection<Item> MentionSuggestionList = new ObservableCollection<Item>();
        /// <summary>
        /// Mentions picked from the suggestions build up here. They are sent with the next comment
        /// and cleared after it succeeds or when a different record is shown.
        /// </summary>
        List<Member> MentionedMembers = new List<Member>();
        List<Team> MentionedTeams = new List<Team>();

        /// <summary>
        /// Removals made during an edit, cleared by PrepareEditView. SaveRecord sends DeletedFields
        /// with the update, treats any DeletedTags as a change, and sends one attachment call per
        /// DeletedAttachments entry.
        /// </summary>
        public List<RecordAttachment> DeletedAttachments = new List<RecordAttachment>();
        public List<RecordField> DeletedFields = new List<RecordField>();
        public List<RecordTag> DeletedTags = new List<RecordTag>();
        public List<RecordType> RecordTypeList = new List<RecordType>();
        private Record _currentRecord;
        /// <summary>
        /// SelectionTitle and SelectionTitleT are computed from the record's Members and Teams, so
        /// they are raised whenever the record object is replaced.
        /// </summary>
        public Record CurrentRecord
        {
            get
            {
                return _currentRecord;
            }
            set
            {
                _currentRecord = value;
                OnPropertyChanged("CurrentRecord");
                OnPropertyChanged("SelectionTitleT");
                OnPropertyChanged("SelectionTitle");
            }
        }

        /// <summary>
        /// True only when the RecordIcon image is a BitmapImage whose UriSource equals the
        /// placeholder pack URI. If the source is any other kind of image, the null-conditional
        /// gives null and the comparison is false.
        /// </summary>
        public bool RecordIconAvailable
        {
            get
            {
                if ((RecordIcon.Source as BitmapImage)?.UriSource == new Uri("pack://application:,,,/SyvaRa;component/Resources/Image-placeholder-Record.png"))
                    return true;
                else
                    return false;
            }
        }

        private List<RecordActivity> _recordActivityList;
        /// <summary>
        /// No change notification is raised, so ActivityPopup_Opened assigns the list straight to
        /// ActivityList.ItemsSource after replacing it.
        /// </summary>
        public List<RecordActivity> RecordActivityList
        {
            get
            {
                return _recordActivityList;
            }
            set
            {
                _recordActivityList = value;
            }
        }

        /// <summary>
        /// Static, so every instance of this control reports to the same host object. It must be
        /// assigned before any save, delete, edit, favourite or duplicate handler runs, because
        /// those call it without a null check.
        /// </summary>
        public static ICallacks callbacks;

        /// <summary>
        /// Used only as the owner window of the custom-type dialog opened by AddType_Click.
        /// </summary>
        internal MainWindow Owner;

        private Visibility _profilePicAvailable = Visibility.Hidden;
        public Visibility ProfilePicAvailable
        {
            get
            {
                Member member = new Member();
                if (member.ProfilePicAvailable)
                {
                    _profilePicAvailable = Visibility.Visible;
                }
                else
                {
                    _profilePicAvailable = Visibility.Hidden;
                }

                return _profilePicAvailable;
            }

            set
            {
                _profilePicAvailable = value;
            }
        }



        public RecordDetailsControl()
        {
            this.InitializeComponent();

            // The control is its own binding source, so the XAML bindings resolve against
            // CurrentRecord, the selection titles, the checkbox paths and the progress flag
            // declared here.
            this.DataContext = this;
        }

        private bool _isActiveProgressRing;
        /// <summary>
        /// Bound to the progress ring. ShowIndicator and HideIndicator set it together with the
        /// container's visibility, so the two stay in step.
        /// </summary>
        public bool IsActiveProgressRing
        {
            get
            {
                return _isActiveProgressRing;
            }
            set
            {
                _isActiveProgressRing = value;
                OnPropertyChanged("IsActiveProgressRing");
            }
        }

        private bool _isSelectAll = false;
        public bool IsSelectAll
        {
            get
            {
                return _isSelectAll;
            }
            set
            {
                _isSelectAll = value;

                // The checkbox image and the button title are both computed from this flag, so
                // both are raised here; IsSelectAll itself is not raised.
                OnPropertyChanged("ImgPath");
                OnPropertyChanged("SelectionTitle");
            }
        }

        private bool _isSelectAllT = false;
        public bool IsSelectAllT
        {
            get
            {
                return _isSelectAllT;
            }
            set
            {
                _isSelectAllT = value;

                OnPropertyChanged("ImgPathT");
                OnPropertyChanged("SelectionTitleT");
            }
        }
        private string _selectionTitle = "No Users";
        /// <summary>
        /// Gives "Select All" or "Deselect All" only when the record has at least one member other
        /// than the signed-in user; for example, a record whose only member is that user shows "No
        /// Users". When CurrentRecord is null, the getter returns the value last stored, and a
        /// non-null record overrides any value set through the setter.
        /// </summary>
        public string SelectionTitle
        {
            get
            {
                if (CurrentRecord != null)
                {
                    if(CurrentRecord.Members.Count > 0)
                    {
                        List<EditorMember> memberCount = CurrentRecord.Members.Where(x => x.Id != User.Instance.id).ToList();
                        if (memberCount.Count > 0)
                        {
                            _selectionTitle =  IsSelectAll ? "Deselect All" : "Select All";
                        }
                        else
                            _selectionTitle = "No Users";
                    }
                    else
                    {
                        _selectionTitle = "No Users";
                    }
                }

                return _selectionTitle;
            }
            set
            {
                _selectionTitle = value;
                OnPropertyChanged("SelectionTitle");
            }
        }
        private string _selectionTitleT = "No Teams";
        /// <summary>
        /// Same rule as SelectionTitle, but for teams, and no team is excluded, so any team at all
        /// enables the select-all title.
        /// </summary>
        public string SelectionTitleT
        {
            get
            {
                if (CurrentRecord != null)
                {
                    if (CurrentRecord.Teams.Count > 0)
                    {
                        _selectionTitleT = IsSelectAllT ? "Deselect All" : "Select All";
                    }
                    else
                    {
                        _selectionTitleT = "No Teams";

                    }
                }

                return _selectionTitleT;
            }
            set
            {
                _selectionTitleT = value;
                OnPropertyChanged("SelectionTitleT");
            }
        }

        /// <summary>
        /// Checkbox image for the members' select-all button. It follows the same conditions as
        /// SelectionTitle, and an empty string means no image, so the box is hidden when there is
        /// nobody but the signed-in user to select.
        /// </summary>
        public string ImgPath
        {
            get
            {
                if (CurrentRecord != null)
                {
                    if (CurrentRecord.Members.Count > 0)
                    {
                        List<EditorMember> memberCount = CurrentRecord.Members.Where(x => x.Id != User.Instance.id).ToList();
                        if (memberCount.Count > 0)
                        {
                            if (!IsSelectAll)
                            {
                                return "/Resources/images/Checkbox-UnActive.png";
                            }
                            else
                            {
                                return "/Resources/images/Checkbox-Active.png";
                            }
                        }
                        else
                            return "";
                    }
                    else
                        return "";
                }
                else
                    return "";
            }
        }
        /// <summary>
        /// Teams version of ImgPath: an empty string when there is no record or the record has no
        /// teams.
        /// </summary>
        public string ImgPathT
        {
            get
            {
                if (CurrentRecord != null)
                {
                    if (CurrentRecord.Teams.Count > 0)
                    {
                        if (!IsSelectAllT)
                        {
                            return "/Resources/images/Checkbox-UnActive.png";
                        }
                        else
                        {
                            return "/Resources/images/Checkbox-Active.png";
                        }
                    }
                    else
                        return "";
                }
                else
                    return "";
            }
        }

        public void ShowIndicator()
        {
            RecordProgressContainer.Visibility = Visibility.Visible;
            IsActiveProgressRing = true;
        }

        public void HideIndicator()
        {
            RecordProgressContainer.Visibility = Visibility.Hidden;
            IsActiveProgressRing = false;
        }

        /// <summary>
        /// Loads and displays a record unless offline use is disabled and there is no connection.
        /// The reload and reset run only when RecordToShow differs from CurrentRecord. A null
        /// RecordToShow still clears the activity and mention lists and sets OriginalRecord to
        /// null, but leaves CurrentRecord as it was.
        /// </summary>
        internal async Task ShowRecord(Record RecordToShow, Team SelectedTeam)
        {
            if ((!Properties.Settings.Default.IsOfflineEnabled) && (!((App)App.Current).IsInternetConnected))
            {
                App.ShowMessage("FeatureNotAvailable", false);
                return;
            }

            if (CurrentRecord != RecordToShow)
            {//Clear activity list
                if (RecordActivityList != null)
                    RecordActivityList.Clear();
                MentionedMembers.Clear();
                MentionedTeams.Clear();

                OriginalRecord = RecordToShow;
                if (OriginalRecord != null)
                {
                    ShowIndicator();
                    // A positive OrgId makes GetRecord ask for the organisation form of the
                    // record. The id is taken from the passed object before OriginalRecord is
                    // overwritten with the fetched one.
                    OriginalRecord = await GetRecord(OriginalRecord.Id, OriginalRecord.OrgId > 0);
                    if (OriginalRecord == null)
                    {
                        HideIndicator();
                        // If the fetch gives nothing, the earlier CurrentRecord stays bound and
                        // the activity and mention lists stay cleared.
                        return;
                    }
                    OriginalRecord.LoadIcon();
                        
                    IsIconChangedByUser = false;
                    IsIconChangedByAPI = false;
                    CurrentIconPath = "";
                    CurrentTypeIndex = -1;

                    // The view binds to a copy, so edits never reach OriginalRecord, which stays
                    // the baseline for IsRecordModified and SaveRecord.
                    CurrentRecord = new Record().Copy(OriginalRecord);
                    RecordDetailsGrid.Visibility = Visibility.Visible;
                    App.SendAnalyticsEvent(Constants.EventCategory_Record, Constants.EventAction_Viewed);
                }
                HideIndicator();
            }
        }

        private void ShareOneTimePopup_Opened(object sender, EventArgs e)
        {
            // Every time the popup opens it starts at the generate step, even if a link was
            // produced the last time.
            GeneratePanel.Visibility = Visibility.Visible;
            LinkPanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Asks for a link with an empty email list. A successful reply shows the link and clears
        /// the email box, a failed one shows the server's message, and a null reply changes nothing
        /// on screen.
        /// </summary>
        private async void GenerateLinkBtn_Click(object sender, RoutedEventArgs e)
        {
            if (!((App)Application.Current).IsInternetConnected)
            {
                App.ShowMessage("FeatureNotAvailable", false);
                return;
            }
            Mouse.OverrideCursor = Cursors.Wait;
            JObject jsonResp = await WebServiceAPI.TeamsServiceAPI.GenerateOneTimeShareLink(CurrentRecord.Id, new List<string>());
            Mouse.OverrideCursor = null;
            if (jsonResp != null)
            {
                if (jsonResp["status"].ToString() == "success")
                {
                    LinkText.Text = jsonResp["link"].ToString();

                    GeneratePanel.Visibility = Visibility.Collapsed;
                    LinkPanel.Visibility = Visibility.Visible;
                    OneTimeShareEmailsBox.Text = "";
                }
                else
                {
                    App.ShowMessage(jsonResp["message"].ToString(), true);
                }
            }
        }

        private void CopyLinkBtn_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Clipboard.SetText(LinkText.Text);
        }

        private void OneTimeShareCancelBtn_Click(object sender, RoutedEventArgs e)
        {
            ShareOneTimePopup.IsOpen = false;
        }

        /// <summary>
        /// Outside edit mode the toggle marks the shown record at once and the lists reload; while
        /// editing, the flag is saved with the record.
        /// </summary>
        private async void MakeFavoriteBtn_Click(object sender, RoutedEventArgs e)
        {
            // While editing, the favourite flag is saved with the rest of the record instead of
            // immediately.
            if (IsEditing)
                return;
            JObject respJson = null;
            if (((App)Application.Current).IsInternetConnected)
                respJson = await WebServiceAPI.TeamsServiceAPI.MakeFavorite(CurrentRecord.Id, CurrentRecord.IsFavorite);
            else
                App.ShowMessage("FeatureNotAvailable", false);
            // The record's current IsFavorite value is what was sent. On any failure (no
            // connection, null reply or a status other than success) the flag is inverted back,
            // and the server text is shown only when a reply arrived.
            if ((respJson == null) || (respJson["status"].ToString() != "success"))
            {
                CurrentRecord.IsFavorite = !CurrentRecord.IsFavorite;
                if (respJson != null)
                    App.ShowMessage(respJson["response"].ToString(), true);
                return;
            }
            // After a successful toggle, the host reloads its lists from the server.
            callbacks.OnRefreshFromServer();
        }

        private void DueDate_SelectedDatesChanged(object sender, SelectionChangedEventArgs e)
        {
            DueDatePopup.IsOpen = false;
            // The popup closes before the date is read. A cleared selection leaves RemindDate as
            // it was, and a chosen date is stored as text in year-month-day hour:minute:second
            // form using whatever time part the calendar value carries.
            if (DueDateCalendar.SelectedDate != null)
                CurrentRecord.RemindDate = string.Format("{0:yyyy-MM-dd HH:mm:ss}", DueDateCalendar.SelectedDate);
        }

        /// <summary>
        /// Loads the record's activity each time the popup opens. The spinner is hidden as soon as
        /// the call returns, so it also disappears when the reply is null.
        /// </summary>
        private async void ActivityPopup_Opened(object sender, EventArgs e)
        {
            if (!((App)Application.Current).IsInternetConnected)
            {
                App.ShowMessage("FeatureNotAvailable", false);
                return;
            }
            ProgressContainer.Visibility = Visibility.Visible;
            JObject jsonResp = await WebServiceAPI.TeamsServiceAPI.GetActivityByRecord(CurrentRecord.Id);
            ProgressContainer.Visibility = Visibility.Hidden;
            if (jsonResp != null)
            {
                if (jsonResp["status"].ToString() == "success")
                {
                    if (RecordActivityList != null)
                    {
                        RecordActivityList.Clear();
                    }
                    // Parse builds a new list, so the old one is cleared first and the new one is
                    // bound directly, since the property raises no notification.
                    RecordActivityList = RecordActivity.Parse(jsonResp);
                    ActivityList.ItemsSource = RecordActivityList;
                    ActivityScroll.ScrollToBottom();
                }
                else
                {
                    App.ShowMessage(jsonResp["response"].ToString(),true);
                }
            }
        }

        private void CommentsPopup_Opened(object sender, EventArgs e)
        {
            CommentsScroll.ScrollToBottom();
        }

        private void NewComment_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Suggestions are rebuilt from scratch on every keystroke. Member mentions take
            // priority, and teams are looked up only when the '@' pass finds nothing to show.
            MentionSuggestionList.Clear();
            if (!ShowSuggesstions('@'))
            {
                ShowSuggesstions('#');
            }
        }

        private bool ShowSuggesstions(char metaChar)
        {
            int sp = NewComment.Text.LastIndexOf(' ');

            if (sp == -1)
            {
                sp = NewComment.Text.LastIndexOf(metaChar);
            }
            else
            {
                sp++;
            }

            if (sp != -1)
            {
                string substring = NewComment.Text.Substring(sp);

                if (substring.StartsWith(Convert.ToString(metaChar)) && (substring.Count() == 1))
                {
                    if (metaChar == '@')
                    {
                        foreach (Member member in User.Instance.Organization.Members)
                        {
                            MentionSuggestionList.Add(member);
                        }
                    }
                    else if (metaChar == '#')
                    {
                        foreach (Team team in User.Instance.MyTeams)
                        {
                            MentionSuggestionList.Add(team);
                        }
                    }
                }
                else if (substring.StartsWith(Convert.ToString(metaChar)) && (substring.Count() > 1))
                {
                    string mentioningString = substring.Substring(1).ToLower();

                    if (metaChar == '@')
                    {
                        foreach (Member member in User.Instance.Organization.Members)
                        {
                            if (member.Name.ToLower().StartsWith(mentioningString))
                                MentionSuggestionList.Add(member);
                        }
                    }
                    else if (metaChar == '#')
                    {
                        foreach (Team team in User.Instance.MyTeams)
                        {
                            if (team.Name.ToLower().StartsWith(mentioningString))
                                MentionSuggestionList.Add(team);
                        }
                    }
                }

                if (MentionSuggestionList.Count() > 0)
                {
                    SuggestionListbox.ItemsSource = MentionSuggestionList;
                    UserSuggestionsPopup.IsOpen = true;
                    return true;
                }
                
        }
            return false;
        }

        private void MembersSuggestionListbox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared selection sets the index to -1, which is ignored so the text is not
            // rewritten.
            if (SuggestionListbox.SelectedIndex != -1)
            {
                string CommentStr = NewComment.Text;
                char metaChar = '@';
                
                Item item = (Item)SuggestionListbox.SelectedItem;
                // Anything that is not a Member is cast to Team. Picking the same member or team
                // twice adds it to the mention list twice.
                if (item is Member)
                {
                    MentionedMembers.Add((Member)item);
                    metaChar = '@';
                }
                else
                {
                    MentionedTeams.Add((Team)item);
                    metaChar = '#';
                }
                // Replaces everything from the last marker to the end with the marker and the full
                // name; for example, "hi @jo" becomes "hi @John" when John is picked.
                int Lind = CommentStr.LastIndexOf(metaChar);
                CommentStr = CommentStr.Substring(0, Lind);
                CommentStr += metaChar + item.Name;
                NewComment.Text = CommentStr;
                UserSuggestionsPopup.IsOpen = false;
            }
        }

        private void EditRecord_Click(object sender, RoutedEventArgs e)
        {
            if (!((App)Application.Current).IsInternetConnected)
            {
                App.ShowMessage("FeatureNotAvailable", false);
                return;
            }
            // Editing is started by the host through the callback and needs a connection.
            callbacks.OnEditRecord(CurrentRecord);
        }

        /// <summary>
        /// Takes the baseline snapshot from CurrentRecord before PrepareEditView adds the empty tag
        /// slot and any default members or teams.
        /// </summary>
        internal void PreEditRecord()
        {
            OriginalRecord = new Record().Copy(CurrentRecord);
            
            PrepareEditView();
        }
        /// <summary>
        /// Gets CurrentRecord ready for editing. A record with no members is filled with the user's
        /// members, none of them editors. A record with no teams is filled with the user's teams,
        /// where only SelectedTeam, if given, is marked as editor. The delete lists and icon state
        /// are reset, and the bound lists are refreshed so the new entries show.
        /// </summary>
        internal void PrepareEditView(Team SelectedTeam = null)
        {
            DeletedAttachments.Clear();
            DeletedFields.Clear();
            DeletedTags.Clear();
            if (CurrentRecord.Members.Count == 0)
            {
                foreach (var member in User.Instance.Members)
                {
                    EditorMember editorMember = new EditorMember();
                    editorMember.Email = member.Email;
                    editorMember.Id = member.Id;
                    editorMember.IsAdmin = member.IsAdmin;
                    editorMember.IsCreator = member.IsCreator;
                    editorMember.IsOrgAdmin = member.IsOrgAdmin;
                    editorMember.Name = member.Name;
                    editorMember.ProfilePic = member.ProfilePic;
                    editorMember.IsEditor = false;

                    CurrentRecord.Members.Add(editorMember);
                }
                OnPropertyChanged("SelectionTitle");
            }
            // UpdateTarget makes the list read its bound source again so it shows the members just
            // added, and UpdateLayout builds their containers at once.
            ShareMembers.GetBindingExpression(ListBox.ItemsSourceProperty).UpdateTarget();
            ShareMembers.UpdateLayout();
            if ((CurrentRecord.Teams.Count == 0))
            {
                foreach (var team in User.Instance.MyTeams)
                {
                    EditorTeam editorTeam = new EditorTeam();
                    editorTeam.Id = team.Id;
                    editorTeam.Name = team.Name;
                    editorTeam.MemberCount = team.MemberCount;
                    editorTeam.CreatedDate = team.CreatedDate;
                    if ((SelectedTeam  != null) && (SelectedTeam.Id == team.Id))
                        editorTeam.IsEditor = true;
                    else
                        editorTeam.IsEditor = false;

                    CurrentRecord.Teams.Add(editorTeam);
                }
            }

            //Add empty tag for editing
            RecordTag newTag = new RecordTag();
            // The empty tag is the input slot. CreateNewTag fills the last tag and appends a new
            // empty one, and SaveRecord drops tags whose name is empty before saving.
            CurrentRecord.Tags.Add(newTag);

            //Update layout of Tags
            BindingExpression be = BindingOperations.GetBindingExpression(TagsList, ItemsControl.ItemsSourceProperty);
            be.UpdateTarget();
            TagsList.UpdateLayout();

            BindingExpression b = BindingOperations.GetBindingExpression(SharedTeamsItemsControl, ItemsControl.ItemsSourceProperty);
            b.UpdateTarget();
            SharedTeamsItemsControl.UpdateLayout();

            IsIconChangedByUser = false;
            IsIconChangedByAPI = false;
            CurrentIconPath = "";
            CurrentTypeIndex = -1;
        }

        /// <summary>
        /// After confirmation, disables the control during the delete call. The server message is
        /// shown whether the delete worked or not, the success callback runs only on a success
        /// status, and the host refresh runs even when the reply is null.
        /// </summary>
        private async void DeleteRecordBtn_Click(object sender, RoutedEventArgs e)
        {
            if (!((App)Application.Current).IsInternetConnected)
            {
                App.ShowMessage("FeatureNotAvailable", false);
                return;
            }
            var resDelRecord = MessageBox.Show("Are you sure you want to delete this record?", "Delete record?", MessageBoxButton.YesNo);

            if (resDelRecord == MessageBoxResult.Yes)
            {
                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                this.IsEnabled = false;
                JObject jsonResp = await WebServiceAPI.TeamsServiceAPI.DeleteSingleRecord(CurrentRecord.Id);
                if (jsonResp != null)
                {
                    System.Windows.Input.Mouse.OverrideCursor = null;
                    App.ShowMessage(jsonResp["response"].ToString(), true);
                    if (jsonResp["status"].ToString() == "success")
                        callbacks.OnDeleteRecordSuccess(CurrentRecord);
                }
                this.IsEnabled = true;
                System.Windows.Input.Mouse.OverrideCursor = null;
                callbacks.OnRefreshFromServer();
            }
        }

        private void CancelEdit_Click(object sender, RoutedEventArgs e)
        {
            callbacks.OnCancelEdit();
        }

        private void PostEditRecord()
        {
        }

        /// <summary>
        /// SaveRecordBtn_Click is async void, so it returns at its first await and PostEditRecord
        /// runs before the save has finished.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            SaveRecordBtn_Click(sender, e);

            PostEditRecord();
        }

        private async void MoreRecordOptions_Selected(object sender, SelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// An unchanged record just leaves edit mode through the cancel callback. A changed one is
        /// saved, and SaveRecord itself reports success to the host, so its result needs no
        /// handling here.
        /// </summary>
        private async void SaveRecordBtn_Click(object sender, RoutedEventArgs e)
        {
            if (IsRecordModified())
            {
                if (await SaveRecord())
                {

                }
            }
            else
                callbacks.OnCancelEdit();
        }

        private void IconBtn_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();

            dlg.Filter = "Image files (*.png;*.jpeg;*.jpg)|*.png;*.jpeg;*.jpg|All files (*.*)|*.*";

            Nullable<bool> result = dlg.ShowDialog();

            if (result == true)
            {
                // The path and flags are set before the image load is tried, so after a failed
                // load the path stays set and SaveRecord would still try to upload it.
                CurrentIconPath = dlg.FileName;
                IsIconChangedByUser = true;
                IsIconChangedByAPI = false;

                try
                {
                    CurrentRecord.Icon = new BitmapImage(new Uri(CurrentIconPath));
                    CurrentRecord.StrIconUri = CurrentIconPath;
                }
                catch(Exception ea)
                {
                    App.ShowMessage(ea.Message + " Please select a valid image.", true);
                }
            }
        }

        /// <summary>
        /// The failing Image's Tag must hold the Record it shows; its icon is replaced with the
        /// bundled logo.
        /// </summary>
        private void RecordIcon_ImageFailed(object sender, ExceptionRoutedEventArgs e)
        {
            ((Record)((Image)sender).Tag).Icon = new BitmapImage(new Uri("pack://application:,,,/SyvaRa;component/Resources/images/teams_logo.png"));
        }

        private void IconsSuggestionListPopup_Closed(object sender, EventArgs e)
        {
            IconsSuggestionListPopup.IsOpen = false;
            // Dropping the list means the next description change builds the suggestions from a
            // new lookup.
            IconFinderIconsList = null;
        }

        private void ReplyToCommentBtn_Click(object sender, RoutedEventArgs e)
        {


        }

        private async void SendCommentBtn_Click(object sender, RoutedEventArgs e)
        {
            NewComment.IsEnabled = false;
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            // Parent id 0 is passed for a top-level comment, together with the mentions gathered
            // since the last successful comment.
            JObject respJson = await WebServiceAPI.TeamsServiceAPI.AddNewComment(CurrentRecord.Id, 0, NewComment.Text, MentionedMembers, MentionedTeams);
            System.Windows.Input.Mouse.OverrideCursor = null;
            if ((respJson != null) && (respJson["status"] != null) && (respJson["status"].ToString() == "success"))
            {
                // The reply carries the comment list, which is parsed back into the record so the
                // new comment shows without a separate reload.
                CurrentRecord.Comments.Parse(respJson["comments"].ToString());
                // The mentions were notified with this comment; the next one starts without them.
                MentionedMembers.Clear();
                MentionedTeams.Clear();
                NewComment.Text = "";
                CommentsScroll.ScrollToBottom();
                App.SendAnalyticsEvent(Constants.EventCategory_Record, Constants.EventAction_Commented);
            }
            // A failed comment stays in the box, which is enabled again for another try.
            NewComment.IsEnabled = true;
        }

        private void UserSuggestionsPopup_Closed(object sender, EventArgs e)
        {
            MentionSuggestionList.Clear();
        }

        /// <summary>
        /// Returns false only when Cancel is chosen. Choosing No discards the changes and returns
        /// true. An unsaved new record (Id 0) always asks. The save is awaited, so its service
        /// calls can come back on the UI thread.
        /// </summary>
        internal async Task<bool> SaveRecordIfModified()
        {
            if (this.IsEditing)
            {
                if (IsRecordModified() || CurrentRecord.Id == 0)
                {
                    MessageBoxResult result = MessageBox.Show(App.LoadString("SaveConfirmMessage"), App.LoadString("app_name"), MessageBoxButton.YesNoCancel);
                    if (result == MessageBoxResult.Cancel)
                        return false;
                    else if (result == MessageBoxResult.Yes)
                        return await SaveRecord();
                }
            }
            return true;
        }
        bool IsRecordModified()
        {
            // A record with no baseline is new and always counts as modified, even outside edit
            // mode.
            if ((OriginalRecord == null) && (CurrentRecord != null))
                return true;
            // Outside edit mode the record counts as unchanged. Checks run roughly from cheapest
            // to most costly and stop at the first difference.
            if (this.IsEditing)
            {
                if ((IsIconChangedByUser) || (IsIconChangedByAPI))
                    return true;
                // Only the edited side is trimmed. For example, an original "Plan" and an edited
                // "Plan  " are equal, but an original "Plan " never equals any trimmed text.
                if (CurrentRecord.Description.Trim() != OriginalRecord.Description)
                    return true;
                if (OriginalRecord.RemindDate != CurrentRecord.RemindDate)
                    return true;
                if (TypesCombo.SelectedIndex != CurrentTypeIndex)
                    return true;

                if (CurrentRecord.Fields.Count != OriginalRecord.Fields.Count)
                    return true;
                // Fields are compared by position, so reordering fields counts as a change even
                // when the same fields are present.
                for(int i = 0; i < CurrentRecord.Fields.Count; i++)
                {
                    RecordField oField = OriginalRecord.Fields[i];
                    RecordField cField = CurrentRecord.Fields[i];
                    if (oField.Label != cField.Label.Trim())
                        return true;
                    if (oField.Value != cField.Value.Trim())
                        return true;
                }

                if (OriginalRecord.Attachments.Count != CurrentRecord.Attachments.Count)
                    return true;
                // With equal counts, any attachment that is new (Id 0) or flagged as deleted means
                // there is something to upload.
                for (int i = 0; i < CurrentRecord.Attachments.Count; i++)
                {
                    if ((CurrentRecord.Attachments[i].IsDeleted) || (CurrentRecord.Attachments[i].Id == 0))
                        return true;
                }

                // Tags are compared only by count and by queued deletions; renaming a tag in place
                // is not detected here.
                if (OriginalRecord.Tags.Count != CurrentRecord.Tags.Count)
                    return true;

                if (DeletedTags.Count > 0)
                    return true;

                if (OriginalRecord.Note != CurrentRecord.Note.Trim())
                    return true;

                if (HasEditorTeamsChanged())
                    return true;
                if (HasEditorMembersChanged())
                    return true;
            }
            
            return false;
        }

        /// <summary>
        /// Reads from the local store when offline mode is on and there is no connection; otherwise
        /// it reads from the service. After a service read that did not report an error, and while
        /// no offline download is running, the local copy is updated too, so later offline reads
        /// see the fresh data.
        /// </summary>
        internal async Task<Record> GetRecord(int recordId, bool isOrgRecord)
        {

            JObject recordJson = null;
            if (Properties.Settings.Default.IsOfflineEnabled && !((App)Application.Current).IsInternetConnected)
            {
                recordJson = OfflineDataManager.GetRecord(recordId, isOrgRecord);
            }
            else
            {
                recordJson = await WebServiceAPI.TeamsServiceAPI.GetRecord(recordId, isOrgRecord);
                if (Properties.Settings.Default.IsOfflineEnabled && ((App)Application.Current).IsInternetConnected && recordJson != null && recordJson["status"].ToString() != "error" && !((App)Application.Current).IsDownloadingOfflineData)
                {//update record only if new details are loaded fro server and record exists in offline memory, and if offline update is not in progress
                    JObject actualRecordJson = recordJson["record"] as JObject;
                    bool hasPermission = Convert.ToBoolean(recordJson["hasPermission"].ToString());

                    // The flag is stored as 1 or 0 inside the record object. JObject.Add throws if
                    // the record already has a hasPermission property.
                    actualRecordJson.Add("hasPermission", hasPermission ? 1 : 0);
                    OfflineDataManager.UpdateRecord(recordId, actualRecordJson);
                }
            }
            return JSONParser.ParseSingleRecord(recordJson);
        }

        /// <summary>
        /// Validates and sends the edited record, returning true only when the record has an id and
        /// every icon and record call succeeded. Steps run in order: connection check, field
        /// collection and pruning, empty-tag removal, editor requirement, description check, then
        /// create or update, then reload and report. Attachment failures are reported but do not
        /// make the result false.
        /// </summary>
        async Task<bool> SaveRecord()
        {
            if (!((App)Application.Current).IsInternetConnected)
            {
                App.ShowMessage("FeatureNotAvailable", false);
                return false;
            }

            if (CurrentRecord.Fields == null)
            {
                App.ShowMessage("Add Fields to this Record", true);
                return false;
            }
                // Values are read from the visible boxes before empty fields are dropped, so a
                // value typed but not yet bound is counted when deciding what is empty.
                CollectFieldsData();
                RemoveEmptyFields();

            // Walks backwards so RemoveAt does not shift tags that have not been checked yet; this
            // drops the empty input slot added by PrepareEditView.
            for (int i = CurrentRecord.Tags.Count - 1; i >= 0; i--)
            {
                if (CurrentRecord.Tags[i].Name.Length == 0)
                {
                    CurrentRecord.Tags.RemoveAt(i);
                }
            }

            // When personal records are not allowed, at least one member or team must be an
            // editor, otherwise the save stops with a message.
            if (User.Instance.AllowPersonalRecords == 0)
            {
                if ((CurrentRecord.Members.Where(x => (x.IsEditor)).Count() <= 0) && (CurrentRecord.Teams.Where(x => (x.IsEditor)).Count() <= 0))
                {
                    App.ShowMessage("Please select one team or a member", true);
                    return false;
                }
            }

            bool IsSaveSuccess = true;
            bool IsSaveAttachmentSuccess = true;
            if (IsMinimumDataEntered())
            {
                JObject jsonResp = null;
                // Takes the create path for a record with no baseline, or for a copy whose id was
                // reset to 0; for example, a duplicate of record 57 has Id 0 while its baseline
                // still says 57.
                if ((OriginalRecord == null) || ((OriginalRecord.Id != CurrentRecord.Id) && (CurrentRecord.Id == 0)))
                {
                    ShowIndicator();
                    // Without a selected type, the record is created with type id 1.
                    int selected_TypeId = 1;
                    if(TypesCombo.SelectedItem !=null)
                    selected_TypeId = (TypesCombo.SelectedItem as RecordType).Id;
                    jsonResp = await WebServiceAPI.TeamsServiceAPI.CreateRecord(selected_TypeId, CurrentRecord);
                    if ((jsonResp != null) && (jsonResp["status"].ToString() == "success"))
                    {
                        // The new id must be in place before the icon and attachment calls, which
                        // all address the record by id.
                        CurrentRecord.Id = (int)jsonResp["record_id"];
                        // Only one icon source is sent, in this order: a picked suggestion, then a
                        // file chosen by the user, then an icon carried over from a duplicated
                        // record that has a non-empty icon URI.
                        if (IsIconChangedByAPI)
                        {
                            jsonResp = await WebServiceAPI.TeamsServiceAPI.UpdateRecordCDNIcon(RecordIconUri, CurrentRecord.OrgId, CurrentRecord.Id);
                            if ((jsonResp == null) || (jsonResp["status"].ToString() != "success"))
                            {
                                IsSaveSuccess = false;
                            }
                        }
                        else if (IsIconChangedByUser)
                        {
                            jsonResp = await WebServiceAPI.TeamsServiceAPI.UpdateRecordUserIcon(CurrentRecord.Id, CurrentRecord.OrgId, true, CurrentIconPath, "", "");
                            if ((jsonResp == null) || (jsonResp["status"].ToString() != "success"))
                            {
                                IsSaveSuccess = false;
                            }
                        }
                        else if(CurrentRecord.Icon != null && CurrentRecord.StrIconUri.Length > 0)
                        {
                            jsonResp = await WebServiceAPI.TeamsServiceAPI.UpdateRecordUserIconOnDuplicate(CurrentRecord.Id, CurrentRecord.OrgId, CurrentRecord.Icon, CurrentRecord.StrIconUri);
                            if ((jsonResp == null) || (jsonResp["status"].ToString() != "success"))
                            {
                                IsSaveSuccess = false;
                            }
                        }

                        if (CurrentRecord.Attachments.Count > 0)
                        {
                            // The list is copied before the loop. Every named attachment is
                            // uploaded as new with id 0, since a created record has no attachments
                            // on the server yet.
                            List<RecordAttachment> newAttachments = CurrentRecord.Attachments.ToList();
                            foreach (RecordAttachment recA in newAttachments)
                            {
                                    if (!String.IsNullOrEmpty(recA.Name))
                                    {
                                        jsonResp = await WebServiceAPI.TeamsServiceAPI.CreateUpdateAttachment(CurrentRecord.Id, CurrentRecord.OrgId, recA.PathFileName, 0);
                                        if ((jsonResp == null) || (jsonResp["status"].ToString() != "success"))
                                        {
                                            IsSaveAttachmentSuccess = false;
                                        }
                                    }
                            }
                        }
                    }
                    else if((jsonResp != null) && (jsonResp["response"].ToString() == "Invalid or Missing token"))
                    {
                        callbacks.OnSessionExpired();
                    }
                    HideIndicator();
                }
                else
                {
                    ShowIndicator();
                    if (IsIconChangedByAPI)
                    {
                        jsonResp = await WebServiceAPI.TeamsServiceAPI.UpdateRecordCDNIcon(RecordIconUri, CurrentRecord.OrgId, CurrentRecord.Id);
                        if ((jsonResp == null) || (jsonResp["status"].ToString() != "success"))
                        {
                            IsSaveSuccess = false;
                        }
                    }
                    else if (IsIconChangedByUser)
                    {
                        jsonResp = await WebServiceAPI.TeamsServiceAPI.UpdateRecordUserIcon(CurrentRecord.Id, CurrentRecord.OrgId, true, CurrentIconPath, "", "");
                        if ((jsonResp == null) || (jsonResp["status"].ToString() != "success"))
                        {
                            IsSaveSuccess = false;
                        }
                    }

                    // The record itself is sent only when one of these differences exists; icon
                    // and attachment calls above and below run on their own. Tags count as changed
                    // when more exist than before or when any were deleted.
                    if ((OriginalRecord.Description != CurrentRecord.Description) ||
                        (OriginalRecord.Note != CurrentRecord.Note) ||
                        (OriginalRecord.IsFavorite != CurrentRecord.IsFavorite) ||
                        HasFieldsChanged() ||
                        (CurrentRecord.Tags.Count > OriginalRecord.Tags.Count) ||
                        (DeletedTags.Count > 0 ) ||
                        HasEditorMembersChanged() ||
                        HasEditorTeamsChanged() ||
                        (OriginalRecord.RemindDate != CurrentRecord.RemindDate))
                    {
                        jsonResp = await WebServiceAPI.TeamsServiceAPI.UpdateRecord(CurrentRecord, DeletedFields);
                        if ((jsonResp == null) || (jsonResp["status"].ToString() != "success"))
                        {
                            IsSaveSuccess = false;
                        }
                    }

                    // Only named attachments that are new (Id 0) or flagged as deleted, and that
                    // have a local path, are sent; unchanged saved attachments are skipped.
                    foreach (RecordAttachment recA in CurrentRecord.Attachments)
                    {
                        if (!String.IsNullOrEmpty(recA.Name))
                        {
                            if ((recA.IsDeleted) || (recA.Id == 0))
                            {
                                if (!String.IsNullOrEmpty(recA.PathFileName))
                                {
                                    jsonResp = await WebServiceAPI.TeamsServiceAPI.CreateUpdateAttachment(CurrentRecord.Id, CurrentRecord.OrgId, recA.PathFileName, recA.Id);
                                    if ((jsonResp == null) || (jsonResp["status"].ToString() != "success"))
                                    {
                                        IsSaveAttachmentSuccess = false;
                                    }
                                }
                            }
                        }
                    }

                    // A removed attachment is sent as an empty path with its own id.
                    foreach (RecordAttachment recA in DeletedAttachments)
                    {
                        jsonResp = await WebServiceAPI.TeamsServiceAPI.CreateUpdateAttachment(CurrentRecord.Id, CurrentRecord.OrgId, "", recA.Id);
                        if ((jsonResp == null) || (jsonResp["status"].ToString() != "success"))
                        {
                            IsSaveAttachmentSuccess = false;
                        }
                    }
                    // Only the last reply of the update path is checked for an expired token, so
                    // an earlier reply with that message goes unnoticed here.
                    if ((jsonResp != null) && (jsonResp["response"].ToString() == "Invalid or Missing token"))
                    {
                        callbacks.OnSessionExpired();
                    }
                    HideIndicator();
                    App.SendAnalyticsEvent(Constants.EventCategory_Record, Constants.EventAction_Edited);
                }

                // After a save that reached the server the record is reloaded and replaces
                // CurrentRecord; after a failed one the user's edits stay for another try. It is
                // fetched as an org record when any member or team is an editor.
                if ((CurrentRecord.Id != 0) && (IsSaveSuccess))
                    CurrentRecord = await GetRecord(CurrentRecord.Id, (CurrentRecord.Members.Where( (x) => (x.IsEditor)).Count() > 0) || (CurrentRecord.Teams.Where( (x) => x.IsEditor).Count() > 0));
                // The record reloaded above is what the host receives. The new-record flag comes
                // from the baseline being null, so a duplicate that still has a baseline is
                // reported as not new.
                if ((CurrentRecord.Id != 0) && (IsSaveSuccess))
                {
                    await callbacks.OnSaveRecordSuccess(CurrentRecord, OriginalRecord == null);
                    if (!IsSaveAttachmentSuccess)
                        App.ShowMessage("SaveAttachmentFailed", false);
                    return true;
                }
                else
                {
                    App.ShowMessage("SaveRecordFailed", false);
                }
            }
            return false;
        }

        /// <summary>
        /// Copies the description and each visible value box into CurrentRecord.Fields, matching
        /// the list items to fields by index. Items whose container has not been generated are
        /// skipped and keep their stored value.
        /// </summary>
        void CollectFieldsData()
        {
            CurrentRecord.Description = RecordDescription.Text;
            //Self containted data collected here
            for (int i = 0; i < this.LabelValueList.Items.Count; i++)
            {
                UIElement element = (UIElement)LabelValueList.ItemContainerGenerator.ContainerFromIndex(i);
                if (element != null)
                {
                    TextBox valueBox = TreeHelper.FindChild<TextBox>(element, "Value");
                    // A masked box keeps the field's value; the mask is not a value.
                    if (valueBox.Text != Constants.PasswordMaskStr)
                        CurrentRecord.Fields[i].Value = valueBox.Text.Trim();
                }
            }        
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not disturb unvisited indexes. A field with a blank
        /// label or a blank value is removed and queued in DeletedFields; for example, Phone with
        /// value " " is removed while Email with value "x" stays.
        /// </summary>
        void RemoveEmptyFields()
        {
            for (int i = CurrentRecord.Fields.Count - 1; i >= 0; i--)
            {
                if ((CurrentRecord.Fields[i].Label.Trim().Length == 0) || (CurrentRecord.Fields[i].Value.Trim().Length == 0))
                {
                    DeletedFields.Add(CurrentRecord.Fields[i]);
                    CurrentRecord.Fields.RemoveAt(i);
                }
            }
        }
        
        void UpdateRecordCount()
        {
        }

        /// <summary>
        /// Used by the update path to decide whether the record must be sent. A different count or
        /// any queued deletion is enough. Otherwise each original field is matched to the current
        /// field with the same Id and compared on label, value, mask flag and type.
        /// </summary>
        bool HasFieldsChanged()
        {
            if (OriginalRecord.Fields.Count != CurrentRecord.Fields.Count)
                return true;
            if ((DeletedFields.Count > 0))
                return true;
            foreach (RecordField field in OriginalRecord.Fields)
            {
                var res = CurrentRecord.Fields.Where(x => x.Id == field.Id);
                if (res != null)
                {
                    if (res.ElementAt(0).Label.CompareTo(field.Label) != 0 || res.ElementAt(0).Value.CompareTo(field.Value) != 0 || res.ElementAt(0).IsMask != field.IsMask || res.ElementAt(0).Type != field.Type)
                        return true;
                }
            }
            return false;
        }
        
        /// <summary>
        /// Compares the editor members as sets of ids. For example, {3,5} and {5,3} are unchanged,
        /// while {3,5} and {3,7} have equal counts but 5 is not found, so the result is true. Order
        /// and non-editor members do not matter.
        /// </summary>
        bool HasEditorMembersChanged()
        {
            var i1 = OriginalRecord.Members.Where(x => x.IsEditor);
            var i2 = CurrentRecord.Members.Where(x => x.IsEditor);

            if (i1.Count() != i2.Count())
                return true;

            for (int i = 0; i < i1.Count(); i++)
            {
                bool isFound = false;
                for (int j = 0; j < i2.Count(); j++)
                {
                    if (i2.ElementAt(j).Id == i1.ElementAt(i).Id)
                    {
                        isFound = true;
                        break;
                    }
                }
                if (!isFound)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Same set comparison as HasEditorMembersChanged, applied to the teams marked as editors.
        /// </summary>
        bool HasEditorTeamsChanged()
        {
            var i1 = OriginalRecord.Teams.Where(x => x.IsEditor);
            var i2 = CurrentRecord.Teams.Where(x => x.IsEditor);

            if (i1.Count() != i2.Count())
                return true;

            for (int i = 0; i < i1.Count(); i++)
            {
                bool isFound = false;
                for (int j = 0; j < i2.Count(); j++)
                {
                    if (i2.ElementAt(j).Id == i1.ElementAt(i).Id)
                    {
                        isFound = true;
                        break;
                    }
                }
                if (!isFound)
                    return true;
            }

            return false;
        }
        /// <summary>
        /// The description must be non-empty and start with an ASCII digit (48–57), uppercase
        /// letter (65–90) or lowercase letter (97–122). For example, "#ops", a leading space and an
        /// accented first letter are all rejected, each with a message.
        /// </summary>
        bool IsMinimumDataEntered()
        {
            if (String.IsNullOrEmpty(CurrentRecord.Description))
            {
                App.ShowMessage("Please enter description", true);
                return false;
            }

            int ascii = CurrentRecord.Description[0];
            if ( ((ascii < 48) || (ascii > 57)) && ((ascii < 65) || (ascii > 90)) && ((ascii < 97) || (ascii > 122)))
            {
                App.ShowMessage("Description of a SyvaRa record cannot start with a special character", true);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Applies the selected type's field template. Changes before the combo has loaded are
        /// ignored. Outside edit mode the fields are cleared and rebuilt from the template. While
        /// editing, the type id is set and existing fields are relabelled by position, with extra
        /// template fields appended and extra record fields kept.
        /// </summary>
        public void TypesCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.CurrentRecord != null)
            {
                ComboBox typeCombo = sender as ComboBox;
                if (!typeCombo.IsLoaded)
                    return;
                CurrentTypeIndex = typeCombo.SelectedIndex;
                if (CurrentTypeIndex > -1)
                {
                    if (CurrentRecord.Fields == null)
                        CurrentRecord.Fields = new ObservableCollection<RecordField>();
                    // Outside edit mode the type replaces the whole field list, so old fields are
                    // dropped before the template is applied.
                    if (!IsEditing)
                        CurrentRecord.Fields.Clear();
                    RecordType type = (RecordType)typeCombo.SelectedItem;
                    if (type != null)
                    {
                        CollectFieldsData();
                        RemoveEmptyFields();

                        if (!IsEditing)
                        {
                            // Each pass copies the template entry at the current field count; for
                            // example, a three-field template on an empty list adds its entries at
                            // 0, 1 and 2.
                            while (type.TypeFields.Count > CurrentRecord.Fields.Count)
                            {
                                RecordField field = new RecordField();
                                field.Label = type.TypeFields.ElementAt(CurrentRecord.Fields.Count).Label;
                                field.Type = type.TypeFields.ElementAt(CurrentRecord.Fields.Count).Type;
                                CurrentRecord.Fields.Add(field);
                            }
                        }
                        else
                        {
                            CurrentRecord.TypeId = type.Id;
                            // For example, with a three-field template and two record fields, the
                            // first two are relabelled and retyped and a third is appended. With
                            // two template fields and four record fields, the last two keep their
                            // labels and types.
                            if (type.TypeFields.Count > CurrentRecord.Fields.Count)
                            {

                                for (int i = 0; i < type.TypeFields.Count; i++)
                                {
                                    if (i < CurrentRecord.Fields.Count)
                                    {
                                        RecordField field = CurrentRecord.Fields[i];
                                        field.Type = type.TypeFields.ElementAt(i).Type;
                                        field.Label = type.TypeFields.ElementAt(i).Label;
                                    }
                                    else
                                    {
                                        RecordField field2;
                                        field2 = new RecordField();
                                        field2.Type = type.TypeFields.ElementAt(i).Type;
                                        field2.Label = type.TypeFields.ElementAt(i).Label;
                                        CurrentRecord.Fields.Add(field2);
                                    }
                                }
                            }
                            else
                            {
                                //count of type fields <= count of record fields
                                for (int i = 0; i < type.TypeFields.Count; i++)
                                {
                                    RecordField field = CurrentRecord.Fields[i];
                                    field.Type = type.TypeFields.ElementAt(i).Type;
                                    field.Label = type.TypeFields.ElementAt(i).Label;
                                }
                            }
                        }

                        // Rebinds and refreshes the field list so relabelled fields, not only
                        // added ones, are redrawn.
                        BindingExpression be = BindingOperations.GetBindingExpression(LabelValueList, ItemsControl.ItemsSourceProperty);
                        be.UpdateTarget();
                        LabelValueList.Items.Refresh();
                        LabelValueList.UpdateLayout();
                    }
                }
            }
        }

        void AddFieldBtn_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentRecord.Fields == null)
                CurrentRecord.Fields = new ObservableCollection<RecordField>();
            RecordField field = new RecordField();
            CurrentRecord.Fields.Add(field);

            BindingExpression be = BindingOperations.GetBindingExpression(LabelValueList, ItemsControl.ItemsSourceProperty);
            be.UpdateTarget();
            // UpdateLayout creates the new field's container at once, so its Label box can be
            // found, given placeholder text with the caret at the end, and focused.
            LabelValueList.UpdateLayout();
            TextBox LabelTextBox = TreeHelper.FindChild<TextBox>(LabelValueList.ItemContainerGenerator.ContainerFromItem(field), "Label");
            LabelTextBox.Text = "Label";
            LabelTextBox.SelectionStart = LabelTextBox.Text.Length;
            LabelTextBox.SelectionLength = 0;
            LabelTextBox.Focus();
        }

        /// <summary>
        /// Downloads the file first when it has no local path or the file is gone, then opens it
        /// with the shell. The failure message appears only when the user accepted the save dialog
        /// but no file exists afterwards; a cancelled dialog or no connection stays silent here.
        /// </summary>
        async void AttachmentName_Click(object sender, MouseButtonEventArgs e)
        {
            bool result = true;
            RecordAttachment Attachment = (RecordAttachment)((TextBlock)(sender)).Tag;
            if(String.IsNullOrEmpty(Attachment.PathFileName)||(System.IO.File.Exists(Attachment.PathFileName) == false))
            {
                result = await DownloadAttachment(Attachment);
            }
            if (System.IO.File.Exists(Attachment.PathFileName))
            {
                System.Diagnostics.Process.Start(Attachment.PathFileName);
            }
            else
            {
                if (result)
                {
                    App.ShowMessage("Failed to download file", true);
                }
            }
        }

        /// <summary>
        /// Asks where to save, offering the attachment's name. PathFileName is set before the
        /// download, so it points at the chosen path even if the download writes nothing, and the
        /// next click then tries again.
        /// </summary>
        async Task<bool> DownloadAttachment(RecordAttachment Attachment)
        {
            if (!((App)Application.Current).IsInternetConnected)
            {
                App.ShowMessage("FeatureNotAvailable", false);
                return false;
            }
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();

            dlg.Filter = "All files (*.*)|*.*";
            dlg.FileName = Attachment.Name;

            Nullable<bool> result = dlg.ShowDialog();

            if (result == true)
            {
                Attachment.PathFileName = dlg.FileName;

                await WebServiceAPI.TeamsServiceAPI.GetAttachmentFile(Attachment);

                return true;
            }
            return false;
        }

        private void DeleteFile_Click(object sender, RoutedEventArgs e)
        {
            var res = MessageBox.Show("Are you sure you want to delete?", "Delete Attachment?", MessageBoxButton.YesNo);

            if (res == MessageBoxResult.Yes)
            {
                // The sender's Tag must be the attachment. It leaves the list at once and is
                // queued so the save sends its removal.
                RecordAttachment attachment = (RecordAttachment)((Control)(sender)).Tag;
                CurrentRecord.Attachments.Remove(attachment);

                DeletedAttachments.Add(attachment);
            }
        }

        private void AddFile_Click(object sender, RoutedEventArgs e)
        {
            // No more files can be added once the count reaches Constants.MaxAttachments; a picked
            // file is only uploaded when the record is saved.
            if (CurrentRecord.Attachments.Count < Constants.MaxAttachments)
            {
                Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();

                dlg.Filter = "All files (*.*)|*.*|Document files (*.pdf;*.doc;*.docx)|*.pdf;*.doc;*.docx|Image files (*.png;*.jpeg;*.jpg)|*.png;*.jpeg;*.jpg"; // Filter files by extension

                // Show open file dialog box
                Nullable<bool> result = dlg.ShowDialog();

                if (result == true)
                {
                    RecordAttachment attachment = new RecordAttachment();
                    attachment.Name = System.IO.Path.GetFileName(dlg.FileName);
                    attachment.PathFileName = dlg.FileName;

                    CurrentRecord.Attachments.Add(attachment);
                }
            }
            else
            {
                App.ShowMessage("MaximumAttachments", false);
            }
        }

        private void ShowHideBtn_Click(object sender, RoutedEventArgs e)
        {
            // The click is routed, so the check keeps clicks that start at other elements from
            // opening the popup.
            if ((e.Source as FrameworkElement).Name == "ShowHideBtn")
            {
                Button showHideBtn = (Button)sender;
                RecordField field = (RecordField)(sender as Button).Tag;
                // The value box and popup are found three visual levels above the button, so this
                // depends on how deeply the template nests the button.
                TextBox valueBox = TreeHelper.FindChild<TextBox>(VisualTreeHelper.GetParent(VisualTreeHelper.GetParent(VisualTreeHelper.GetParent(showHideBtn))), "Value");
                Popup popupShowHide = TreeHelper.FindChild<Popup>(VisualTreeHelper.GetParent(VisualTreeHelper.GetParent(VisualTreeHelper.GetParent(showHideBtn))), "ShowHidePopup");
                popupShowHide.IsOpen = true;
                String oldValue = valueBox.Text;
                // The box text is kept as the field value unless the box is showing the mask
                // string.
                if (oldValue != Constants.PasswordMaskStr)
                    field.Value = oldValue;
            }
        }

        private void DeleteTag_Click(object sender, RoutedEventArgs e)
        {
            RecordTag Tag = (RecordTag)((Button)(sender)).Tag;
            CurrentRecord.Tags.Remove(Tag);

            // The removal is queued so both IsRecordModified and the save's update check see that
            // tags changed.
            DeletedTags.Add(Tag);
        }

        private void AddTag_Click(object sender, RoutedEventArgs e)
        {
            // The hidden name box must be in the same Grid as the button that was clicked.
            Grid g = VisualTreeHelper.GetParent((Button)(sender)) as Grid;
            TextBox tagNameTextBox = TreeHelper.FindChild<TextBox>(g, "NewTagName");
            tagNameTextBox.Visibility = Visibility.Visible;

            tagNameTextBox.Focus();
        }

        private void NewTagName_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                CreateNewTag(sender);
            }
        }

        private void NewTagName_LostFocus(object sender, RoutedEventArgs e)
        {
            CreateNewTag(sender);
        }
        
        /// <summary>
        /// Turns the typed name into a tag. Empty text is ignored. The last tag in the list, the
        /// empty slot, is removed, named and added back so the list sees the change, and then a new
        /// empty slot is appended. The LostFocus handler is detached first, so moving the focus
        /// away does not create the tag a second time.
        /// </summary>
        private void CreateNewTag(object sender)
        {
            TextBox newTagNameTextBox = (sender as TextBox);
            if (newTagNameTextBox.Text.Length == 0)
                return;
            RecordTag newTag = CurrentRecord.Tags.ElementAt(CurrentRecord.Tags.Count - 1);
            CurrentRecord.Tags.Remove(newTag);
            newTag.Name = newTagNameTextBox.Text;
            CurrentRecord.Tags.Add(newTag);
            RecordTag lastNewTag = new RecordTag();
            CurrentRecord.Tags.Add(lastNewTag);
            newTagNameTextBox.LostFocus -= NewTagName_LostFocus;
            var next = TagsList.ItemContainerGenerator.ContainerFromItem(lastNewTag) as UIElement;
            // Focus moves on from the new empty slot's container, ready for the next tag.
            next.MoveFocus(new TraversalRequest(FocusNavigationDirection.Down));
        }

        #region Icon suggestions

        private void RecordDescription_LostFocus(object sender, RoutedEventArgs e)
        {
            IconsSuggestionListPopup.IsOpen = false;

        }

        /// <summary>
        /// Applies a clicked suggested icon. The user-file flag is left as it is, but SaveRecord
        /// checks the suggestion flag first, so this pick is what gets saved. Marking the event
        /// handled keeps the click from reaching elements underneath.
        /// </summary>
        private void ImgElement_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            IsIconChangedByAPI = true;
            CurrentRecord.Icon = (sender as Image).Source;
            RecordIconUri = CurrentRecord.Icon.ToString();
            CurrentRecord.StrIconUri = RecordIconUri;

            IconsSuggestionListPopup.IsOpen = false;
            e.Handled = true;
        }

        #endregion

        private void DeleteFieldBtn_Click(object sender, RoutedEventArgs e)
        {
            RecordField Field = ((RecordField)((Button)(sender)).Tag);
            // Unsaved fields (Id 0 or less) are matched by label and value and the first match is
            // removed; saved fields are removed by reference. Both kinds go into DeletedFields.
            if (Field.Id <= 0)
            {//New field is deleted
                for (int i = 0; i < CurrentRecord.Fields.Count; i++)
                {
                    RecordField field = CurrentRecord.Fields[i];
                    if ((field.Label == Field.Label) && (field.Value == Field.Value))
                    {
                        CurrentRecord.Fields.RemoveAt(i);

                        DeletedFields.Add(Field);
                        break;
                    }
                }
            }
            else
            {
                CurrentRecord.Fields.Remove(Field);

                DeletedFields.Add(Field);
            }
            BindingExpression be = BindingOperations.GetBindingExpression(LabelValueList, ItemsControl.ItemsSourceProperty);
            be.UpdateTarget();
            LabelValueList.UpdateLayout();
        }

        /// <summary>
        /// The box text alone decides the action: if it shows the mask string the value is
        /// revealed, and any other text is kept as the value and masked.
        /// </summary>
        private void Unmask_Click(object sender, RoutedEventArgs e)
        {
            Button unmaskbtn = (Button)sender;
            TextBox valueBox = TreeHelper.FindChild<TextBox>(VisualTreeHelper.GetParent(VisualTreeHelper.GetParent(VisualTreeHelper.GetParent(unmaskbtn))), "Value");
            RecordField field = (RecordField)valueBox.Tag;
            if (valueBox.Text == Constants.PasswordMaskStr)
            {
                unmaskbtn.Content = "Hide";
                valueBox.Text = field.Value;
            }
            else
            {
                unmaskbtn.Content = "Show";
                // The shown value may have been edited; it is kept before the box is masked.
                field.Value = valueBox.Text.Trim();
                valueBox.Text = Constants.PasswordMaskStr;
            }
        }

        /// <summary>
        /// Copies the field's stored value, not the box text, so a masked field copies its real
        /// value, while unsaved edits in the box are not included.
        /// </summary>
        private void CopyBtn_Click(object sender, RoutedEventArgs e)
        {
            TextBox valueBox = TreeHelper.FindChild<TextBox>(VisualTreeHelper.GetParent(VisualTreeHelper.GetParent(VisualTreeHelper.GetParent((Button)sender))), "Value");
            System.Windows.Clipboard.SetDataObject(((RecordField)valueBox.Tag).Value);
        }

        /// <summary>
        /// SelectionChanged ignores changes made before the combo loads, so the field list is
        /// rebound once it is ready.
        /// </summary>
        private void TypesCombo_Loaded(object sender, RoutedEventArgs e)
        {
            BindingExpression be = BindingOperations.GetBindingExpression(LabelValueList, ItemsControl.ItemsSourceProperty);
            be.UpdateTarget();
            LabelValueList.UpdateLayout();
        }

        /// <summary>
        /// Syncs the list's selection with the teams already marked as editors. The handler is
        /// detached during the sync so these additions are not handled as user choices. Select-all
        /// is on when every team is selected, which also holds when there are no teams.
        /// </summary>
        private void TeamsListPopup_Opened(object sender, EventArgs e)
        {
            ShareTeams.SelectionChanged -= this.ShareTeams_SelectionChanged;

            foreach (EditorTeam team in CurrentRecord.Teams)
            {
                if(team.IsEditor)
                ShareTeams.SelectedItems.Add(team);
            }

            if (ShareTeams.SelectedItems.Count == CurrentRecord.Teams.Count)
                IsSelectAllT = true;
            else
                IsSelectAllT = false;
            ShareTeams.SelectionChanged += ShareTeams_SelectionChanged;
        }

        /// <summary>
        /// Works only while editing. The handler is detached during the bulk change, so the editor
        /// flags are set directly instead of by one event per team, and then the shared-teams
        /// display is rebound.
        /// </summary>
        private void SelectAllBtnT_Click(object sender, RoutedEventArgs e)
        {
            if ((CurrentRecord != null) && (IsEditing))
            {
                if (CurrentRecord.Teams.Count > 0)
                {
                    IsSelectAllT = !IsSelectAllT;
                    if (IsSelectAllT)
                    {
                        ShareTeams.SelectionChanged -= this.ShareTeams_SelectionChanged;

                        foreach (EditorTeam team in CurrentRecord.Teams)
                        {
                            ShareTeams.SelectedItems.Add(team);
                            team.IsEditor = true;
                        }
                        ShareTeams.SelectionChanged += this.ShareTeams_SelectionChanged;
                    }
                    else
                    {
                        ShareTeams.SelectionChanged -= this.ShareTeams_SelectionChanged;

                        foreach (EditorTeam team in CurrentRecord.Teams)
                        {
                            ShareTeams.SelectedItems.Remove(team);
                            team.IsEditor = false;
                        }
                        ShareTeams.SelectionChanged += this.ShareTeams_SelectionChanged;
                    }
                }
                BindingExpression be = SharedTeamsItemsControl.GetBindingExpression(ItemsControl.ItemsSourceProperty);
                be.UpdateTarget();
            }
        }

        private async void ShareTeams_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only a selection the user makes in the open popup counts; a new record's list drops
            // the selection while the popup is closed.
            if (CurrentRecord != null && TeamsListPopup.IsOpen)
            {
                // While editing, only the editor flags change and the save sends them. Otherwise
                // the whole current selection is sent at once, and the flags follow only after a
                // successful reply; the list's own selection is not rolled back on failure.
                if (IsEditing)
                {
                    foreach (EditorTeam editor in e.AddedItems)
                    {
                        editor.IsEditor = true;
                    }
                    foreach (EditorTeam editor in e.RemovedItems)
                    {
                        editor.IsEditor = false;
                    }

                    if (ShareTeams.SelectedItems.Count == CurrentRecord.Teams.Count)
                        IsSelectAllT = true;
                    else
                        IsSelectAllT = false;
                }
                else
                {
                    if (!((App)Application.Current).IsInternetConnected)
                    {
                        App.ShowMessage("FeatureNotAvailable", false);
                        return;
                    }
                    Mouse.OverrideCursor = Cursors.Wait;
                    // The cast needs every selected item to be a Team.
                    JObject respJson = await WebServiceAPI.TeamsServiceAPI.UpdateRecordTeams(new List<int> { CurrentRecord.Id }, ShareTeams.SelectedItems.Cast<Team>().ToList());
                    Mouse.OverrideCursor = null;
                    if ((respJson != null) && (respJson["status"].ToString() == "success"))
                    {
                        foreach (EditorTeam editor in e.AddedItems)
                        {
                            editor.IsEditor = true;
                        }
                        foreach (EditorTeam editor in e.RemovedItems)
                        {
                            editor.IsEditor = false;
                        }
                    }

                    if ((respJson != null) && (respJson["status"].ToString() != "success"))
                    {
                        App.ShowMessage(respJson["response"].ToString(), true);
                    }
                }

                BindingExpression be = SharedTeamsItemsControl.GetBindingExpression(ItemsControl.ItemsSourceProperty);
                be.UpdateTarget();
            }
        }

        private void SelectAllBtn_Click(object sender, RoutedEventArgs e)
        {
            if((CurrentRecord != null) && (IsEditing))
            {
                if (CurrentRecord.Members.Count > 0)
                {
                    // Select-all works only when there is someone other than the signed-in user,
                    // but the loop below selects and flags every member, including that user.
                    List<EditorMember> memberCount = CurrentRecord.Members.Where(x => x.Id != User.Instance.id).ToList();
                    if (memberCount.Count > 0)
                    {
                        IsSelectAll = !IsSelectAll;
                        if (IsSelectAll)
                        {
                            ShareMembers.SelectionChanged -= this.ShareMembers_SelectionChanged;

                            foreach (EditorMember member in CurrentRecord.Members)
                            {
                                ShareMembers.SelectedItems.Add(member);
                                member.IsEditor = true;
                            }
                            ShareMembers.SelectionChanged += this.ShareMembers_SelectionChanged;
                        }
                        else
                        {
                            ShareMembers.SelectionChanged -= this.ShareMembers_SelectionChanged;

                            foreach (EditorMember member in CurrentRecord.Members)
                            {
                                ShareMembers.SelectedItems.Remove(member);
                                member.IsEditor = false;
                            }
                            ShareMembers.SelectionChanged += this.ShareMembers_SelectionChanged;
                        }

                        BindingExpression be = SharedMemberItemsControl.GetBindingExpression(ItemsControl.ItemsSourceProperty);
                        be.UpdateTarget();

                        BindingExpression b = SharedMemberItemsControlWithoutProfilePic.GetBindingExpression(ItemsControl.ItemsSourceProperty);
                        b.UpdateTarget();
                    }
                }
            }
        }

        private async void ShareMembers_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignored while the popup is closed, so the syncing in UsersListPopup_Opened and
            // programmatic changes do not count as user choices.
            if (CurrentRecord != null && UsersListPopup.IsOpen)
            {
                if (IsEditing)
                {
                    foreach (EditorMember editor in e.AddedItems)
                    {
                        editor.IsEditor = true;
                    }
                    foreach (EditorMember editor in e.RemovedItems)
                    {
                        editor.IsEditor = false;
                    }

                    // The selection is counted against the members other than the signed-in user;
                    // for example, with four members including the user, three selected turns
                    // select-all on.
                    List<EditorMember> memberCount = CurrentRecord.Members.Where(x => x.Id != User.Instance.id).ToList();
                    if (memberCount.Count > 0)
                    {
                        if (ShareMembers.SelectedItems.Count == memberCount.Count)
                            IsSelectAll = true;
                        else
                            IsSelectAll = false;
                    }
                }
                else
                {
                    if (!((App)Application.Current).IsInternetConnected)
                    {
                        App.ShowMessage("FeatureNotAvailable", false);
                        return;
                    }
                    Mouse.OverrideCursor = Cursors.Wait;
                    JObject respJson = await WebServiceAPI.TeamsServiceAPI.UpdateRecordPermissions(new List<int> { CurrentRecord.Id }, ShareMembers.SelectedItems.Cast<Member>().ToList());
                    Mouse.OverrideCursor = null;
                    if ((respJson != null) && (respJson["status"].ToString() == "success"))
                    {
                        foreach (EditorMember editor in e.AddedItems)
                        {
                            editor.IsEditor = true;
                        }
                        foreach (EditorMember editor in e.RemovedItems)
                        {
                            editor.IsEditor = false;
                        }
                    }

                    if ((respJson!=null) && (respJson["status"].ToString() != "success"))
                    {
                        App.ShowMessage(respJson["response"].ToString(), true);
                    }
                }

                BindingExpression be = SharedMemberItemsControl.GetBindingExpression(ItemsControl.ItemsSourceProperty);
                be.UpdateTarget();

                BindingExpression b = SharedMemberItemsControlWithoutProfilePic.GetBindingExpression(ItemsControl.ItemsSourceProperty);
                b.UpdateTarget();
            }
        }

        /// <summary>
        /// Same sync as for teams. Select-all is updated only when there is someone besides the
        /// signed-in user; otherwise it keeps its last value.
        /// </summary>
        private void UsersListPopup_Opened(object sender, EventArgs e)
        {
            ShareMembers.SelectionChanged -= this.ShareMembers_SelectionChanged;

            foreach (EditorMember member in CurrentRecord.Members)
            {
                if (member.IsEditor)
                    ShareMembers.SelectedItems.Add(member);
            }
            List<EditorMember> memberCount = CurrentRecord.Members.Where(x => x.Id != User.Instance.id).ToList();
            if (memberCount.Count > 0)
            {
                if (ShareMembers.SelectedItems.Count == memberCount.Count)
                    IsSelectAll = true;
                else
                    IsSelectAll = false;
            }
            ShareMembers.SelectionChanged += this.ShareMembers_SelectionChanged;
        }

        /// <summary>
        /// Builds an unsaved copy and hands it to the host. Id 0 sends a later save down the create
        /// path. Attachments are dropped because they belong to the source record, " copy" is added
        /// to the description, and the created date is set to today in short month-day-year form.
        /// </summary>
        private void DuplicateBtn_Click(object sender, RoutedEventArgs e)
        {
            if (!((App)Application.Current).IsInternetConnected)
            {
                App.ShowMessage("FeatureNotAvailable", false);
                return;
            }
            Record newRecord = new Record().Copy(CurrentRecord);
            newRecord.Description = newRecord.Description + " copy";
            newRecord.Id = 0;
            newRecord.Attachments.Clear();

            String DateTimeStr = String.Format("{0:MMM dd, yyyy}", DateTime.Now);
            newRecord.CreatedDate = DateTimeStr;

            callbacks.OnDupicateRecord(newRecord);
        }

        private void ActivityBtn_Click(object sender, RoutedEventArgs e)
        {
            if (!((App)Application.Current).IsInternetConnected)
            {
                App.ShowMessage("FeatureNotAvailable", false);
                return;
            }
        }

        private async void OneTimeShareBtn_Click(object sender, RoutedEventArgs e)
        {
            // The text is split on commas with no trimming, and each piece must pass
            // Utils.IsValidEmail; an empty box yields one empty piece, which is checked like any
            // other.
            List<string> emailIds = OneTimeShareEmailsBox.Text.Split(new char[] { ',' }).ToList();
            foreach (string s in emailIds)
            {
                if (!Utils.IsValidEmail(s))
                {
                    App.ShowMessage("Please enter valid email ids.", true);
                    return;
                }
            }
            Mouse.OverrideCursor = Cursors.Wait;
            JObject jsonResp = await WebServiceAPI.TeamsServiceAPI.GenerateOneTimeShareLink(CurrentRecord.Id, emailIds);
            Mouse.OverrideCursor = null;
            if (jsonResp != null)
            {
                // Any reply closes the popup and shows the server's message, whether or not it
                // reports success.
                ShareOneTimePopup.IsOpen = false;
                App.ShowMessage(jsonResp["message"].ToString(), true);
            }
        }

        private List<ImageSource> IconFinderIconsList = null;
        /// <summary>
        /// Looks up icons for the description as it is typed. The lookup is skipped offline, when
        /// the user chose an icon file, when the text has not changed since the last lookup, or
        /// when it equals the saved description. A single result is applied straight away; several
        /// are shown as 36×36 images in the popup.
        /// </summary>
        private async void RecordDescription_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!((App)Application.Current).IsInternetConnected)
            {
                IconsSuggestionListPopup.IsOpen = false;
                return;
            }

            if (RecordDescription.Text.Length > 0)
            {
                if (IsIconChangedByUser || RecordDescription.Text == LastDescription || RecordDescription.Text == CurrentRecord.Description) 
                    return;

                LastDescription = RecordDescription.Text;

                JObject respJson = await WebServiceAPI.TeamsServiceAPI.CallIconFinderApi(RecordDescription.Text);
                IconFinderIconsList = await JSONParser.ParseIconUri(respJson);

                try
                {
                    // Any exception from the initials helper is swallowed so the icon suggestions
                    // still go ahead.
                    getrecordinitials(LastDescription);
                }
                catch (Exception)
                { }

                if (IconFinderIconsList.Count == 1)
                {
                    try
                    {
                        CurrentRecord.Icon = IconFinderIconsList[0];
                        IsIconChangedByAPI = true;
                        RecordIconUri = CurrentRecord.Icon.ToString();
                    }
                    catch (UriFormatException)
                    { }
                }
                else if (IconFinderIconsList.Count > 1)
                {
                    IconsGrid.Children.Clear();
                    foreach (ImageSource s in IconFinderIconsList)
                    {
                        Image img = new Image() { Source = s, Width = 36, Height = 36, Margin = new Thickness(4) };
                        img.MouseLeftButtonDown += ImgElement_MouseLeftButtonDown;
                        
                        IconsGrid.Children.Add(img);
                    }
                    IconsSuggestionListPopup.IsOpen = true;
                }
                else
                {
                    IconsSuggestionListPopup.IsOpen = false;
                }
            }
        }


        /// <summary>
        /// Builds up to two uppercase initials. Two or more words give the first letter of each of
        /// the first two, so "project plan" becomes "PP". One word gives its first two letters, so
        /// "alpha" becomes "AL", and "x" becomes "X". Blank input returns an empty string.
        /// </summary>
        string getrecordinitials(string inputenteredDescription)
        {
            String recordinitials = "";

            String strVar = inputenteredDescription.Trim();
            if (!String.IsNullOrEmpty(strVar.Trim()))
            {
                string[] words = strVar.Split(' ');

                if (words.Length >= 2)
                {
                    //first letter of first two words
                  recordinitials = words[0][0].ToString() + words[1][0].ToString();
                }
                else
                {
                    //first two letters of the first word
                    if (strVar.Length >= 2)
                        recordinitials = strVar[0].ToString() + strVar[1].ToString();
                    else
                        recordinitials = strVar[0].ToString();
                }

                return recordinitials.ToUpper();//Captitalized
            }
            return recordinitials;
        }


        private void Open_Click(object sender, RoutedEventArgs e)
        {
            TextBox valueBox = TreeHelper.FindChild<TextBox>(VisualTreeHelper.GetParent(VisualTreeHelper.GetParent(VisualTreeHelper.GetParent((Button)sender))), "Value");
            // The raw box text is passed through Utils.GetCorrectURL and opened with the shell.
            System.Diagnostics.Process.Start(Utils.GetCorrectURL(valueBox.Text));
        }

        private void AddType_Click(object sender, RoutedEventArgs e)
        {
            // Opened modally over the host window, with null as its argument.
            Window addCustomTypeWindow = new Windows.AddCustomTypesWindow(null);
            addCustomTypeWindow.Owner = Owner;
            addCustomTypeWindow.ShowDialog();
        }
    }
}
