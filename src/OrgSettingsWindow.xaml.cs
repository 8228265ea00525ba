/*
 * Shows and edits an organization's settings in a tabbed window covering details, members and
 * invitations, teams, and plans. Each edit calls TeamsServiceAPI, checks the returned JSON
 * "status" and "response" fields, and on success updates both the shared User.Instance state and
 * this window's bound collections. ReloadOrgDetails is the central refresh: it fetches the
 * organization, rebuilds MembersAndInvitees and then OrgAdmins, and runs when the window
 * initializes and after invitations change. While a request is pending, Mouse.OverrideCursor shows
 * a wait cursor and is cleared afterwards.
 */
using MahApps.Metro.Controls;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SyvaRa.DataObjects;
using SyvaRa.WebServiceAPI;

namespace SyvaRa
{
    /// <summary>
    /// Interaction logic for OrgSettingsWindow.xaml
    /// </summary>
    public partial class OrgSettingsWindow : MetroWindow
    {
        /// <summary>
        /// Each value is the position of its tab in OrgSettingsTab, so casting it to int selects
        /// that tab.
        /// </summary>
        public enum OrgTabIndex
        {
            DetailsTab = 0,
            MembersTab = 1,
            TeamsTab = 2,
            PlanPricingTab = 3
        }

        /// <summary>
        /// Holds Member objects sorted by name, followed by Invitee objects, so one list can show
        /// both. It stays null until the first successful ReloadOrgDetails.
        /// </summary>
        public ObservableCollection<Object> MembersAndInvitees { get; set; } = null;
        /// <summary>
        /// Rebuilt by SetOrgAdmins from MembersAndInvitees. It holds only members whose IsAdmin is
        /// true.
        /// </summary>
        public ObservableCollection<Member> OrgAdmins { get; set; } = null;
        /// <summary>
        /// One flag per team in User.Instance.MyTeams, indexed like that list; its length is fixed
        /// when the window is constructed.
        /// </summary>
        public bool[] SelectedTeamsChecks;

        public OrgSettingsWindow(OrgTabIndex tabIndex)
        {
            InitializeComponent();
            // The array is sized from the team count at this moment, so teams added later have no
            // flag.
            SelectedTeamsChecks = new bool[User.Instance.MyTeams.Count];
            Array.Clear(SelectedTeamsChecks, 0, SelectedTeamsChecks.Count());
            // Lets the XAML bindings resolve against this window's public properties.
            DataContext = this;
            // Opens the tab the caller asked for, e.g. OrgTabIndex.TeamsTab selects index 2.
            OrgSettingsTab.SelectedIndex = (int)tabIndex;

        }
        #region Click Events

        /// <summary>
        /// The hard-coded indices in these navigation handlers match OrgTabIndex: 1 is MembersTab,
        /// 3 is PlanPricingTab and 2 is TeamsTab.
        /// </summary>
        private void MembershipView_Click(object sender, RoutedEventArgs e)
        {
            OrgSettingsTab.SelectedIndex = 1;
        }

        private void Upgrade_Click(object sender, RoutedEventArgs e)
        {
            OrgSettingsTab.SelectedIndex = 3;
        }

        private void NameEdit_Click(object sender, RoutedEventArgs e)
        {
            OrgNameTextBox.IsReadOnly = false;
        }

        private void NameCancel_Click(object sender, RoutedEventArgs e)
        {
            // Discards the typed text by restoring the name last stored on User.Instance.
            OrgNameTextBox.Text = User.Instance.OrgName; ;
            OrgNameTextBox.IsReadOnly = true;
        }

        private async void NameSave_Click(object sender, RoutedEventArgs e)
        {
            Mouse.OverrideCursor = Cursors.Wait;

            JObject response = await TeamsServiceAPI.UpdateOrgName(OrgNameTextBox.Text);
            // Only a null response or a status of exactly "error" counts as failure; any other
            // status is treated as success.
            if (response == null || response["status"].ToString() == "error")
            {
                App.ShowMessage("Failed to update Organization name", true);
            }
            else
            {
                // The shared name changes only after the server accepts it, so NameCancel restores
                // the accepted value later.
                User.Instance.OrgName = OrgNameTextBox.Text;
                OrgNameTextBox.IsReadOnly = true;
            }
            Mouse.OverrideCursor = null;
        }

        private void TeamsViewBtn_Click(object sender, RoutedEventArgs e)
        {
            OrgSettingsTab.SelectedIndex = 2;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void DownloadByEmailBtn_Click(object sender, RoutedEventArgs e)
        {

        }

        private void DownloadByTeamBtn_Click(object sender, RoutedEventArgs e)
        {

        }

        private void DownloadAllActivityBtn_Click(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Toggles a member's admin role; the clicked control's Tag carries the Member.
        /// </summary>
        private async void MakeAdminSwitch_Click(object sender, RoutedEventArgs e)
        {
            Mouse.OverrideCursor = Cursors.Wait;
            ((Control)sender).IsEnabled = false;
            Member Member = ((Control)sender).Tag as Member;
            // Sends the opposite of the current role: an admin sends 0 and a non-admin sends 1.
            JObject response = await TeamsServiceAPI.UpdateOrgUserRole(User.Instance.Organization.Id, Member.Id, Member.IsAdmin ? 0 : 1);
            if (response != null)
            {
                if (response["status"].ToString() == "success")
                {
                    // The local flag flips only on "success". The admin list is then rebuilt, so a
                    // demoted member drops out of OrgAdminsList.
                    Member.IsAdmin = !Member.IsAdmin;

                    SetOrgAdmins(MembersAndInvitees);
                }
                else
                {
                    App.ShowMessage(response["response"].ToString(), true);
                }
            }

            ((Control)sender).IsEnabled = true;
            Mouse.OverrideCursor = null;
        }

        private async void SendInvites_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Fetches organization details, stores them on User.Instance, then rebuilds both bound
        /// lists. If the response is null, nothing changes.
        /// </summary>
        private async System.Threading.Tasks.Task ReloadOrgDetails()
        {
            JObject response = await TeamsServiceAPI.GetOrganizationDetails();
            if (response != null)
            {
                User.Instance.ParseOrgDetails(response);
                if (MembersAndInvitees == null)
                {
                    MembersAndInvitees = new ObservableCollection<object>();
                }
                MembersAndInvitees.Clear();
                // Sorts members by Name only; invitees are appended afterwards in server order.
                // For example, members Bo and Al plus one invitee display as Al, Bo, invitee.
                List<object> members = User.Instance.Organization.Members.OrderBy(member => ((Member)member).Name).ToList();
                MembersAndInvitees = new ObservableCollection<object>(members.Concat(User.Instance.Organization.Invitees));
                // The collection was replaced with a new instance on the previous line, so
                // ItemsSource has to be set again to show it.
                MembersList.ItemsSource = MembersAndInvitees;

                MembersList.UpdateLayout();
                SetOrgAdmins(MembersAndInvitees);
            }
        }
        /// <summary>
        /// Any non-Member item, such as an Invitee, is skipped, so only members can appear as
        /// admins.
        /// </summary>
        private void SetOrgAdmins(ObservableCollection<object> SortedMembers)
        {
            if (OrgAdmins == null)
            {
                OrgAdmins = new ObservableCollection<Member>();
            }
            OrgAdmins.Clear();
            foreach (var item in SortedMembers)
            {
                if (item is Member)
                {
                    Member member = (Member)item;
                    if (member.IsAdmin)
                    {
                        OrgAdmins.Add(member);
                    }
                }
            }

            OrgAdminsList.ItemsSource = OrgAdmins;
        }

        /// <summary>
        /// Removes the member in the Tag after the user confirms. On a failed or null response the
        /// lists stay unchanged and no message is shown.
        /// </summary>
        private async void DeleteMember_Click(object sender, RoutedEventArgs e)
        {
            var Member = ((FrameworkElement)sender).Tag as Member;
            var delete = MessageBox.Show("Are you sure you would like to remove this member from the organization?", "Delete Member?", MessageBoxButton.YesNo);
            if (delete == MessageBoxResult.Yes)
            {

                Mouse.OverrideCursor = Cursors.Wait;
                JObject response = await TeamsServiceAPI.RemoveOrgMember(Member.Id);

                if (response != null && response["status"].ToString() == "success")
                {
                    // Removal happens in both the shared User.Instance list and the bound
                    // collection, so the window and the rest of the program agree.
                    User.Instance.Members.Remove(Member);
                    MembersAndInvitees.Remove(Member);
                    MembersList.UpdateLayout();
                }
                Mouse.OverrideCursor = null;
            }
        }
        /// <summary>
        /// Deletes the team in the button's Tag after confirmation. On success the team is removed
        /// from User.Instance.MyTeams.
        /// </summary>
        private async void DeleteTeam_Click(object sender, RoutedEventArgs e)
        {
            var Team = ((Button)sender).Tag as Team;
            var delete = MessageBox.Show("Are you sure you would like to remove this team from the organization?", "Delete Team?", MessageBoxButton.YesNo);
            if (delete == MessageBoxResult.Yes)
            {
                Mouse.OverrideCursor = Cursors.Wait;
                JObject response = await TeamsServiceAPI.DeleteTeam(Team.Id);
                // The cursor is reset before any message is shown, so message boxes appear with a
                // normal cursor.
                Mouse.OverrideCursor = null;
                if (response != null && response["status"].ToString() == "success")
                {
                    User.Instance.MyTeams.Remove(Team);
                    MembersList.UpdateLayout();
                }
                else if (response != null)
                {
                    App.ShowMessage(response["response"].ToString(), true);
                }
                else
                {
                    App.ShowMessage("Failed to delete team", true);
                }
            }
        }
        private void AddTeam_Click(object sender, RoutedEventArgs e)
        {
            AddTeamWindow addTeamWindow = new AddTeamWindow();
            addTeamWindow.Owner = this;
            addTeamWindow.ShowDialog();
        }

        /// <summary>
        /// Opens settings for the team currently selected in TeamMembersList as an owned modal
        /// dialog.
        /// </summary>
        private void ListBoxItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            TeamSettingsWindow teamSettingsWindow = new TeamSettingsWindow(TeamMembersList.SelectedItem as Team);
            teamSettingsWindow.Owner = this;
            teamSettingsWindow.ShowDialog();
        }

        private async void ResetPwdBtn_Click(object sender, RoutedEventArgs e)
        {
            var memberId = ((sender as Control).Tag as Member).Id;

            Mouse.OverrideCursor = Cursors.Wait;
            var response = await TeamsServiceAPI.ResetPassword(memberId);
            Mouse.OverrideCursor = null;

            // The server's message is shown only when the response carries a "response" field.
            // Otherwise the reset ends silently.
            if (response != null && response["response"] != null)
            {
                App.ShowMessage(response["response"].ToString(), true);
            }

        }

        /// <summary>
        /// Opens a modal dialog for the team access of the member in the button's Tag, passing only
        /// the member's Id.
        /// </summary>
        private void TeamAccessBtn_Click(object sender, RoutedEventArgs e)
        {
            TeamAccessWindow teamAccessWindow = new TeamAccessWindow(((sender as Control).Tag as Member).Id);
            teamAccessWindow.Owner = this;
            teamAccessWindow.ShowDialog();
        }

        /// <summary>
        /// Deletes an invitation, identified to the server by its email, after the user confirms.
        /// </summary>
        private async void DeleteInvite_Click(object sender, RoutedEventArgs e)
        {
            var invite = ((sender as Control).Tag as Invitee);
            var delete = MessageBox.Show("Are you sure you would like to remove this invitation?", "Delete Invite?", MessageBoxButton.YesNo);
            if (delete == MessageBoxResult.Yes)
            {
                Mouse.OverrideCursor = Cursors.Wait;
                JObject response = await TeamsServiceAPI.DeleteInvite(invite.InviteeEmail);

                Mouse.OverrideCursor = null;
                if (response != null)
                {
                    if (response["status"].ToString() == "success")
                    {
                        User.Instance.Organization.Invitees.Remove(invite);
                        MembersAndInvitees.Remove(invite);
                        MembersList.UpdateLayout();
                    }
                    // The server's message is shown for success and failure alike; only a null
                    // response shows nothing.
                    App.ShowMessage(response["response"].ToString(), true);
                }
            }
        }

        private async void ReInviteBtn_Click(object sender, RoutedEventArgs e)
        {
            var invite = (sender as Button).Tag as Invitee;
            // SyvaRas is the JSON text of the invitation's team, which the new invitation keeps.
            JObject syvaRa = JsonConvert.DeserializeObject(invite.SyvaRas) as JObject;
            // An "is_admin" of "1" gives an admin team role; any other value gives a non-admin
            // role. If the JSON does not parse to an object, team is null.
            Team team = syvaRa == null ? null : new Team { Id = (int)syvaRa["id"], IsAdmin = (string)syvaRa["is_admin"] == "1" };

            Mouse.OverrideCursor = Cursors.Wait;
            // Resends the invitation to the same email with the same org-admin flag.
            JObject response = await TeamsServiceAPI.InviteUser(invite.InviteeEmail, team, invite.IsOrgAdmin);
            Mouse.OverrideCursor = null;
            if (response != null && response["status"].ToString() == "success")
            {
                App.ShowMessage(response["response"].ToString(), true);
                // Reloads after a successful invite so the refreshed invitee list replaces the
                // local one.
                await ReloadOrgDetails();
            }
            else
            {
                App.ShowMessage("Failed to invite user", true);
            }
        }

        #endregion

        /// <summary>
        /// Starts the first load. Because the handler awaits the request, initialization continues,
        /// and the lists stay empty until the response arrives.
        /// </summary>
        private async void MetroWindow_Initialized(object sender, EventArgs e)
        {
            await ReloadOrgDetails();
        }

        private void InviteMoreBtn_Click(object sender, RoutedEventArgs e)
        {
            Windows.AddNewMemberWindow addNewMemberWindow = new Windows.AddNewMemberWindow();
            addNewMemberWindow.Owner = this;
            addNewMemberWindow.ShowDialog();
            // Reloads only when the dialog closes with a true result, so a newly invited user
            // shows up in MembersList.
            if (addNewMemberWindow.DialogResult.Value)
            {
                ReloadOrgDetails();
            }

        }
    }
}
