/*
 * A WPF settings window for one team. When it initializes it loads the organization's users and
 * the team's details, then merges the team's current members into the organization list. From
 * there the user can rename the team, pick members and admins, remove members, and send, resend or
 * cancel invitations. The window is its own DataContext and raises PropertyChanged, so XAML
 * bindings follow its collections and flags. Renames, removals and invitations go to the service
 * at once, while picked members build up in CurrentTeamMembers and are sent together by the update
 * button.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using MahApps.Metro.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SyvaRa.DataObjects;
using SyvaRa.Properties;
using SyvaRa.WebServiceAPI;

namespace SyvaRa
{
    /// <summary>
    /// Interaction logic for TeamSettingsWindow.xaml
    /// </summary>
    public partial class TeamSettingsWindow : MetroWindow, INotifyPropertyChanged
    {
        /// <summary>
        /// Set to true only after the service accepts a new team name, so code that opened the
        /// window can read it once the window closes.
        /// </summary>
        public bool NeedRefresh;
        
        public Team Team { get; set; }
        /// <summary>
        /// Members moved out of the team by DeleteMember are appended here. Assigning the field
        /// directly skips the change notification that the property setter raises.
        /// </summary>
        public ObservableCollection<Member> _NonMembers = new ObservableCollection<Member>();
        public ObservableCollection<Member> NonMembers
        {
            get { return _NonMembers; }
            set
            {
                _NonMembers = value;
                OnPropertyChanged("NonMembers");
            }
        }

        /// <summary>
        /// After initialization this holds every organization user, sorted by name. Each entry that
        /// belongs to the team is swapped for the object parsed from the team details.
        /// </summary>
        public ObservableCollection<Member> _Members = new ObservableCollection<Member>();
        public ObservableCollection<Member> Members
        {
            get { return _Members; }
            set
            {
                _Members = value;
                OnPropertyChanged("Members");
            }
        }

        /// <summary>
        /// Filled by GetInviteList with invitations for this team only. It is replaced with an
        /// empty collection before a reload, because GetInviteList only appends.
        /// </summary>
        public ObservableCollection<Invitee> _Invitees = new ObservableCollection<Invitee>();
        public ObservableCollection<Invitee> Invitees
        {
            get { return _Invitees; }
            set
            {
                _Invitees = value;
                OnPropertyChanged("Invitees");
            }
        }

        private string _MemberSearchText;

        /// <summary>
        /// The setter filters the OrgMembersList view by a case-insensitive substring of Name; null
        /// or empty text removes the filter. For example, "an" keeps "Dana" and "ANDY". Every item
        /// is cast to Member, and its Name is read.
        /// </summary>
        public string MemberSearchText
        {
            get { return _MemberSearchText; }
            set
            {
                _MemberSearchText = value;
                OnPropertyChanged("MemberSearchText");
                
                if(string.IsNullOrEmpty(value))
                    OrgMembersList.Items.Filter = null;
                else
                    OrgMembersList.Items.Filter = new Predicate<object>(o => ((Member)o).Name.ToLower().Contains(value.ToLower()));
                
            }
        }

        /// <summary>
        /// Starts as a placeholder image from the application's resources. Initialization replaces
        /// it with the creator's picture when a creator is found.
        /// </summary>
        public BitmapImage _CreatorProfilePic =
            new BitmapImage(
                new Uri("pack://application:,,,/SyvaRa;component/Resources/images/Image-Placeholder-Round.png"));

        public BitmapImage CreatorProfilePic
        {
            get { return _CreatorProfilePic; }
            set
            {
                _CreatorProfilePic = value;
                OnPropertyChanged("CreatorProfilePic");
            }
        }

        enum TabIndex
        {
            DetailsTab,
            MembersTab
        }

        /// <summary>
        /// Starts true to match the ShowTeamAccess call in the constructor. ShowTeamAccess and
        /// ShowInviteUsers flip it to switch between the access view and the invite view.
        /// </summary>
        private bool _IsTeamAccess = true;
        public bool IsTeamAccess
        {
            get { return _IsTeamAccess; }
            set
            {
                _IsTeamAccess = value;
                OnPropertyChanged("IsTeamAccess");
            }
        }

        /// <summary>
        /// Toggled by MakeAdminBtn and copied onto Team.IsAdmin before invitations are sent. It is
        /// reset to false after a fully successful invite.
        /// </summary>
        private bool _IsMakeAdmin;
        public bool IsMakeAdmin
        {
            get { return _IsMakeAdmin; }
            set
            {
                _IsMakeAdmin = value;
                OnPropertyChanged("IsMakeAdmin");
            }
        }

        /// <summary>
        /// The list that BtnUpdate sends to AddUsersToTeam. AddMemberToMemberArray toggles entries,
        /// promotion to admin adds entries, and a successful removal drops them.
        /// </summary>
        private ObservableCollection<Member> _CurrentTeamMembers = new ObservableCollection<Member>();

        public ObservableCollection<Member> CurrentTeamMembers
        {
            get { return _CurrentTeamMembers; }
            set
            {
                _CurrentTeamMembers = value;
                OnPropertyChanged("CurrentTeamMembers");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The handler is copied to a local first, so an unsubscribe between the null check and the
        /// call cannot leave a null delegate to invoke.
        /// </summary>
        protected void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// DataContext is set before InitializeComponent so bindings resolve against this window
        /// when the XAML loads. ShowTeamAccess runs afterwards because it uses named controls that
        /// exist only after InitializeComponent.
        /// </summary>
        public TeamSettingsWindow(Team team)
        {
            Team = team;
            DataContext = this;
            InitializeComponent();
            ShowTeamAccess();
        }



        private void NameEdit_Click(object sender, RoutedEventArgs e)
        {
            TeamNameTextBox.IsReadOnly = false;
            TeamNameTextBox.Focus();
        }

        /// <summary>
        /// Team.Name always holds the last name the service accepted, so Cancel reverts any unsaved
        /// edit.
        /// </summary>
        private void NameCancel_Click(object sender, RoutedEventArgs e)
        {
            TeamNameTextBox.Text = Team.Name;
            TeamNameTextBox.IsReadOnly = true;
        }

        /// <summary>
        /// Team.Name changes only after the service accepts the new name, so a failed save leaves
        /// the old name for Cancel to restore. Any reply whose status is not "error" counts as
        /// success.
        /// </summary>
        private async void NameSave_Click(object sender, RoutedEventArgs e)
        {
            JObject response = await TeamsServiceAPI.UpdateTeamName(Team.Id, TeamNameTextBox.Text);
            if (response == null || response["status"].ToString() == "error")
            {
                App.ShowMessage("Failed to update Team name", true);
                return;
            }
            Team.Name = TeamNameTextBox.Text;
            TeamNameTextBox.IsReadOnly = true;
            NeedRefresh = true;
        }

        private void MembershipView_Click(object sender, RoutedEventArgs e)
        {
        }

        private void DownloadByEmailBtn_Click(object sender, RoutedEventArgs e)
        {
        }

        private void DownloadAllActivityBtn_Click(object sender, RoutedEventArgs e)
        {
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// The button's Tag carries the Member. Admins are skipped here, so clicking cannot take an
        /// admin out of CurrentTeamMembers.
        /// </summary>
        private async void AddToTeam_Click(object sender, RoutedEventArgs e)
        {
            Member member = (Member)((Button)sender).Tag;
            if (!member.IsAdmin)
            {
                AddMemberToMemberArray(member);
            }
        }

        /// <summary>
        /// Toggles rather than adds: a second call with the same member removes it. The extra
        /// notification re-raises the property itself, on top of the collection's own change
        /// events.
        /// </summary>
        public void AddMemberToMemberArray(Member member)
        {
            if (CurrentTeamMembers.Contains(member))
                CurrentTeamMembers.Remove(member);
            else
                CurrentTeamMembers.Add(member);
            OnPropertyChanged("CurrentTeamMembers");
        }
        
        /// <summary>
        /// An admin can be demoted only while Members holds more than one admin, which keeps at
        /// least one on the team. With two admins, one can be demoted; with one left, the click
        /// does nothing. A promoted member is also added to CurrentTeamMembers, so the next update
        /// sends them.
        /// </summary>
        private void MakeTeamAdminSwitch_Click(object sender, RoutedEventArgs e)
        {
            Member member = (Member)((Button)sender).Tag;

            if (member.IsAdmin)
            {
                if (Members.Where(m => m.IsAdmin).ToList().Count > 1)
                {
                    member.IsAdmin = !member.IsAdmin;
                    if (member.IsAdmin && !CurrentTeamMembers.Contains(member))
                    {
                        CurrentTeamMembers.Add(member);
                        OnPropertyChanged("CurrentTeamMembers");
                    }
                }
            }
            else
            {
                member.IsAdmin = !member.IsAdmin;
                if (member.IsAdmin && !CurrentTeamMembers.Contains(member))
                {
                    CurrentTeamMembers.Add(member);
                    OnPropertyChanged("CurrentTeamMembers");
                }

            }
        }

        /// <summary>
        /// The removal is sent to the service first. Only a "success" status moves the member from
        /// Members to NonMembers and out of CurrentTeamMembers, so on failure the lists stay
        /// unchanged.
        /// </summary>
        private async void DeleteMember_Click(object sender, RoutedEventArgs e)
        {
            Member Member = (Member)((Button)sender).Tag;
            JObject response = await TeamsServiceAPI.RemoveUserFromTeams(new List<Team> { Team }, Member.Id);
            if (response != null && response["status"].ToString() == "success")
            {
                Members.Remove(Member);
                NonMembers.Add(Member);
                CurrentTeamMembers.Remove(Member);
            }
            else
            {
                App.ShowMessage("Failed to remove user from this team", true);
                
            }
        }

        /// <summary>
        /// An ErrorObj result shows its message and closes the window. GetInviteList still runs at
        /// the end in both branches.
        /// </summary>
        private async void Window_Initialized(object sender, EventArgs e)
        {
            object value = await ViewModel.Instance.GetOrganizationUsers();
            if (value is ErrorObj)
            {
                App.ShowMessage(((ErrorObj)value).Message, true);
                Close();
            }
            else
            {
                ObservableCollection<Member> orgMembers = (ObservableCollection<Member>)value;

                // With no organization users, team details are not fetched and the created-by
                // fields keep their defaults.
                if (orgMembers.Count > 0)
                {
                    if(Team.CreatedDate != null)
                        CreatedOnText.Text = Team.CreatedDate;

                    JObject teamDetails = await TeamsServiceAPI.GetTeamDetails(Team.Id);
                    ObservableCollection<Member> CreatedByMembers;
                    ObservableCollection<Member> CurrentTeamMembers;
                    string oldCreatedOnText;
                    string creatorName;
                    // The local CurrentTeamMembers hides the property inside this block, so the
                    // window's list is reached through this.CurrentTeamMembers below.
                    JSONParser.ParseTeamDetails(teamDetails, out CurrentTeamMembers, out CreatedByMembers, out oldCreatedOnText, out creatorName);

                    Members = new ObservableCollection<Member>(orgMembers);
                    ObservableCollection<Member> membersCopy = new ObservableCollection<Member>(CurrentTeamMembers);
                    // Each team member replaces the organization entry with the same Id. For
                    // example, users {A, B, C} and team {B'} give Members {A, B', C} and
                    // CurrentTeamMembers {B'}. A team member with no matching organization user is
                    // still added to CurrentTeamMembers but not to Members.
                    foreach (Member Member in membersCopy)
                    {
                        var m = Members.ToList().Where(m2 => m2.Id == Member.Id).FirstOrDefault();
                        if (m != null)
                        {
                            int index = Members.IndexOf(m);
                            Members[index] = Member;
                        }
                        this.CurrentTeamMembers.Add(Member);
                    }

                    // If more than one entry is flagged as creator, the last one's picture is
                    // kept.
                    foreach (Member Member in CreatedByMembers)
                    {
                        if (Member.IsCreator)
                            CreatorProfilePic = Member.ProfilePic;
                    }

                    List<Member> tempList = Members.OrderBy(member => member.Name).ToList();
                    // Goes through the setter, so bindings switch to the new sorted collection.
                    Members = new ObservableCollection<Member>(tempList);

                    // The parsed date overwrites Team.CreatedDate as well as the text shown
                    // earlier from the old value.
                    CreatedOnText.Text = Team.CreatedDate = oldCreatedOnText;
                    CreatedByText.Text = creatorName;
                }
            }
            await GetInviteList();

        }

        /// <summary>
        /// Organization details are fetched only when no invitee list is cached. In offline mode
        /// without a connection they come from stored data instead. The cached list is then
        /// filtered into Invitees.
        /// </summary>
        public async Task GetInviteList()
        {
            if (User.Instance.Organization.Invitees == null)
            {
                JObject response = null;

                if (Settings.Default.IsOfflineEnabled && !((App)App.Current).IsInternetConnected)
                    response = JObject.Parse(OfflineDataManager.GetOrganizationDetails());
                else
                    response = await TeamsServiceAPI.GetOrganizationDetails();

                if (response != null)
                    User.Instance.ParseOrgDetails(response);

            }

            // A null cached list, for example after a failed fetch, is treated as empty.
            foreach (Invitee invite in User.Instance.Organization.Invitees ?? new ObservableCollection<Invitee>())
            {
                // SyvaRas holds JSON text. Only an object whose "id" equals this team's Id adds
                // the invite. Arrays and other shapes are skipped.
                object syvaRas = JsonConvert.DeserializeObject(invite.SyvaRas);
                // The type must be exactly JObject. Arrays and other values add nothing.
                if (syvaRas.GetType() == typeof (JObject))
                {
                    // Both ids are compared as strings.
                    if (((JObject) syvaRas)["id"].Value<string>() == Team.Id.ToString())
                    {
                        Invitees.Add(invite);
                    }
                }
            }
        }

        private async void InviteBtn_Click(object sender, RoutedEventArgs e)
        {
            if (!((App)App.Current).IsInternetConnected)
            {
                App.ShowMessage("FeatureNotAvailable", false);
                return;
            }
            
            // The window is disabled and shows a wait cursor until every invite has been sent, so
            // a second click cannot start a parallel run.
            IsEnabled = false;
            Mouse.OverrideCursor = Cursors.Wait;

            // Each address between commas is invited, until one is refused.
            var emails = EmailToinvite.Text.Split(',');
            Team team = Team;
            team.IsAdmin = IsMakeAdmin;

            JObject response = null;
            foreach (string email in emails)
            {
                response = await TeamsServiceAPI.InviteUser(email.Trim(), team, isOrgAdmin: false);
                if (response == null || response["status"].ToString() != "success")
                    break;
            }
            Mouse.OverrideCursor = null;

            if (response != null && response["status"].ToString() == "success")
            {
                IsMakeAdmin = false;

                App.ShowMessage("Invitation sent successfully", true);
                EmailToinvite.Text = "";

                // After ParseOrgDetails refreshes the cache, GetInviteList skips its own fetch and
                // just filters the new list into the emptied Invitees.
                Mouse.OverrideCursor = Cursors.Wait;
                JObject orgDetails = await TeamsServiceAPI.GetOrganizationDetails();
                if (orgDetails != null)
                {
                    User.Instance.ParseOrgDetails(orgDetails);
                    Invitees = new ObservableCollection<Invitee>();
                    await GetInviteList();
                }
                Mouse.OverrideCursor = null;
            }
            else
            {
                App.ShowMessage("Failed to invite user", true);
            }
            IsEnabled = true;
        }

        private async void OrgMembersList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void btnInviteUsers_Click(object sender, RoutedEventArgs e)
        {
            ShowInviteUsers();
        }

        /// <summary>
        /// Turns the invite view on and marks its tab green, with the team access tab shown in
        /// light gray.
        /// </summary>
        public void ShowInviteUsers()
        {
            IsTeamAccess = false;
            btnInviteUsers.Foreground = Brushes.Green;
            btnTeamAccess.Foreground = Brushes.LightGray;

            brdrTeamAccess.Background = Brushes.LightGray;
            brdrInviteUsers.Background = Brushes.Green;

        }

        private void btnTeamAccess_Click(object sender, RoutedEventArgs e)
        {
            ShowTeamAccess();
        }

        /// <summary>
        /// The mirror of ShowInviteUsers: team access is marked green and invitations light gray.
        /// </summary>
        public void ShowTeamAccess()
        {
            IsTeamAccess = true; 
            btnTeamAccess.Foreground = Brushes.Green;
            btnInviteUsers.Foreground = Brushes.LightGray;

            brdrTeamAccess.Background = Brushes.Green;
            brdrInviteUsers.Background = Brushes.LightGray;

        }

        /// <summary>
        /// The Tag carries the Invitee. After confirmation the invite is deleted by email address.
        /// On success it is removed from both the cached organization list and this window's list,
        /// so a later GetInviteList does not bring it back. On failure the service's "response"
        /// text is shown, and a null reply shows nothing.
        /// </summary>
        private async void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            Invitee invite = (Invitee)(sender as Control).Tag;
            
            if (MessageBox.Show("Are you sure you would like to remove this invitation?", "Delete Invite?", MessageBoxButton.YesNo)
                == MessageBoxResult.Yes)
            {
                Mouse.OverrideCursor = Cursors.Wait;

                JObject response = await TeamsServiceAPI.DeleteInvite(invite.InviteeEmail);
                Mouse.OverrideCursor = null;
                if (response != null)
                {
                    if (response["status"].ToString() == "success")
                    {
                        User.Instance.Organization.Invitees.Remove(invite);
                        Invitees.Remove(invite);
                        InviteMembersList.UpdateLayout();
                    }
                    else
                    {
                        App.ShowMessage(response["response"].ToString(), true);
                    }
                }
            }
        }

        /// <summary>
        /// The invitation is resent for the invitee's email address with the current Team.
        /// </summary>
        private async void ResendBtn_Click(object sender, RoutedEventArgs e)
        {
            JObject response = await TeamsServiceAPI.InviteUser(((Invitee)(sender as Control).Tag).InviteeEmail, Team, isOrgAdmin: false);
            Mouse.OverrideCursor = null;

            if (response != null && response["status"].ToString() == "success")
            {
                App.ShowMessage("Invitation resent", true);
            }
            else
            {
                App.ShowMessage("Failed to invite user", true);
            }
        }

        /// <summary>
        /// The whole CurrentTeamMembers list is sent in one call when a connection is available.
        /// </summary>
        private async void BtnUpdate_Click(object sender, RoutedEventArgs e)
        {
            if (!((App)App.Current).IsInternetConnected)
            {
                App.ShowMessage("FeatureNotAvailable", false);
                return;
            }
               
            JObject response = await TeamsServiceAPI.AddUsersToTeam(Team.Id, CurrentTeamMembers.ToList());

            if (response == null || response["status"].ToString() == "error")
            {
                App.ShowMessage("Failed to update members to this team", true);

                return;
            }
            else if(response != null || response["status"].ToString() == "success")
            {
                App.ShowMessage("Team settings updated", true);
                
              
            }
        }

        private void MakeAdminBtn_Click(object sender, RoutedEventArgs e)
        {
            IsMakeAdmin = !IsMakeAdmin;
        }

        /// <summary>
        /// The save button is enabled only while the name is being edited and the text is not
        /// empty.
        /// </summary>
        private void TeamNameTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if(TeamNameTextBox.IsReadOnly == false)
            {
                NameSave.IsEnabled = TeamNameTextBox.Text.Length > 0 ? true : false;
            }
        }
    }
}
