/*
 * Collects comma-separated email addresses and teams chosen from the current user's own teams,
 * then sends one invite request per address and team through the web service API. Non-null replies
 * are gathered and shown together, and a true dialog result is set only when at least one reply
 * came back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Newtonsoft.Json.Linq;
using SyvaRa.DataObjects;
using SyvaRa.WebServiceAPI;

namespace SyvaRa.Windows
{
    /// <summary>
    /// Interaction logic for AddNewMemberWindow.xaml
    /// </summary>
    public partial class AddNewMemberWindow
    {
        public AddNewMemberWindow()
        {
            InitializeComponent();
            // The selected items of this list decide which teams each address is invited to.
            AllTeamsListBox.ItemsSource = User.Instance.MyTeams;
        }

        private void CancelInviteDialog_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private async void InviteBtn_Click(object sender, RoutedEventArgs e)
        {
            // Disabling the window blocks a second click while the awaited calls run.
            IsEnabled = false;

            List<string> syvaRaList = new List<string>();
            // Split keeps empty entries, so empty text still yields one blank address.
            string[] emails = InviteEmail.Text.Split(',');
            foreach (Team team in AllTeamsListBox.SelectedItems) {
                syvaRaList.Add(Convert.ToString(team.Id));
            }
            Mouse.OverrideCursor = Cursors.Wait;
            // Each address is invited to each chosen team, one call each, as a call carries one
            // team. The invitee joins as a member, since the window has no team-admin choice.
            List<string> replies = new List<string>();
            foreach (string email in emails) {
                // DefaultIfEmpty yields a single null when no team is selected, so each address
                // still gets one call, with a null team.
                foreach (string teamId in syvaRaList.DefaultIfEmpty()) {
                    Team inviteTeam = teamId == null ? null : new Team { Id = Convert.ToInt32(teamId), IsAdmin = false };
                    JObject response = await TeamsServiceAPI.InviteUser(email.Trim(), inviteTeam, MakeAdminBtn.IsChecked.Value);
                    // A null response is skipped, so only non-null replies count toward success.
                    if (response != null)
                        replies.Add(response["response"].ToString());
                }
            }
            Mouse.OverrideCursor = null;
            if (replies.Count > 0) {
                App.ShowMessage(string.Join("\n", replies), true);
                InviteEmail.Text = "";
                DialogResult = true;
            }

            else {
                App.ShowMessage("Failed to invite user", true);
            }

            IsEnabled = true;

            // The window closes after a failure as well as after success.
            Close();
        }
    }
}
