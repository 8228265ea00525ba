/*
 * Shows the teams of the signed-in user's organization in a multi-select list, preselects the
 * teams the given user already belongs to, and saves that choice through the teams service.
 * Loading runs once when the window initializes: the organization's teams fill the list first, and
 * then the user's teams are matched to those items. Saving adds the user to every selected team,
 * then removes them from every unselected one. The window closes only when both calls succeed.
 */
using MahApps.Metro.Controls;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using SyvaRa.DataObjects;
using SyvaRa.WebServiceAPI;

namespace SyvaRa
{
    /// <summary>
    /// Interaction logic for TeamAccessWindow.xaml
    /// </summary>
    public partial class TeamAccessWindow : MetroWindow
    {
        /// <summary>
        /// Id of the user whose membership is being edited, as distinct from the signed-in user in
        /// User.Instance.
        /// </summary>
        private Int32 UserId;
        public TeamAccessWindow(Int32 userId)
        {
            this.UserId = userId;
            InitializeComponent();
        }
        private async void MetroWindow_Initialized(object sender, EventArgs e)
        {
            Progress.IsActive = true;
            JObject orgTeams = await TeamsServiceAPI.GetTeams(User.Instance.id, User.Instance.Organization.Id);
            Collection<Team> OrgTeams = JSONParser.ParseTeams(orgTeams);
            AllTeamsListBox.ItemsSource = OrgTeams;
            // Clearing here leaves only the user's own teams preselected.
            AllTeamsListBox.SelectedItems.Clear();

            // These JSON entries are not the Team objects bound to the list, so they are matched
            // by Id; a team absent from the organization list is skipped.
            JObject teams = await TeamsServiceAPI.GetTeams(this.UserId, User.Instance.Organization.Id);
            foreach (JObject team in teams["teams"])
            {
                Int32 TeamId = (Int32)team["id"];
                var t = from x in OrgTeams where x.Id == TeamId select x;
                if (t.Count() > 0)
                    AllTeamsListBox.SelectedItems.Add(t.ElementAt(0));
            }
            Progress.IsActive = false;
        }

        private async void SaveTeamsAccess_Click(object sender, RoutedEventArgs e)
        {
            Mouse.OverrideCursor = Cursors.Wait;
            // With nothing selected the add call is skipped, but the removal below still runs and
            // takes the user out of every listed team.
            if (AllTeamsListBox.SelectedItems.Count > 0)
            {
                List<Team> SelectedTeams = new List<Team>();
                foreach (Team team in AllTeamsListBox.SelectedItems)
                    SelectedTeams.Add(team);

                JObject AddUser = await TeamsServiceAPI.AddUserToTeams(SelectedTeams, this.UserId);
                // A null reply or a status of "error" counts as failure, and returning here means
                // the removal step is never attempted.
                if (AddUser == null || AddUser["status"].ToString() == "error")
                {
                    Mouse.OverrideCursor = null;
                    App.ShowMessage("Failed to update teams for this user", true);
                    ToggleButton toggle = sender as ToggleButton;
                    if (toggle != null)
                        toggle.IsChecked = false;
                    return;
                }
            }

            List<Team> RemoveTeams = new List<Team>();
            // Every listed team that is not selected goes into the removal request; for example, 5
            // teams with 2 selected sends 3.
            foreach(Team team in AllTeamsListBox.Items)
            {
                if (!AllTeamsListBox.SelectedItems.Contains(team))
                    RemoveTeams.Add(team);
            }
            JObject RemoveUser = await TeamsServiceAPI.RemoveUserFromTeams(RemoveTeams, this.UserId);
            // A failed call, like a failed add, keeps the window open so the change can be saved again.
            if (RemoveUser == null || RemoveUser["status"].ToString() == "error")
            {
                Mouse.OverrideCursor = null;
                App.ShowMessage("Failed to update teams for this user", true);
                ToggleButton toggle = sender as ToggleButton;
                if (toggle != null)
                    toggle.IsChecked = true;
                return;
            }
            // The wait cursor is reset before closing, because the override would otherwise
            // outlive the window.
            Mouse.OverrideCursor = null;
            Close();
        }
    }
}
