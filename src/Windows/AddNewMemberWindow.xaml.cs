using System;
using System.Collections.Generic;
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
            AllTeamsListBox.ItemsSource = User.Instance.MyTeams;
        }

        private void CancelInviteDialog_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private async void InviteBtn_Click(object sender, RoutedEventArgs e)
        {
            IsEnabled = false;

            List<string> syvaRaList = new List<string>();
            string[] emails = InviteEmail.Text.Split(',');
            foreach (Team team in AllTeamsListBox.SelectedItems) {
                syvaRaList.Add(Convert.ToString(team.Id));
            }
            Mouse.OverrideCursor = Cursors.Wait;
            // The listed team's IsAdmin is the signed-in user's own role; the invitee joins as a
            // member, since the window has no team-admin choice.
            Team selectedTeam = AllTeamsListBox.SelectedItem as Team;
            Team inviteTeam = selectedTeam == null ? null : new Team { Id = selectedTeam.Id, IsAdmin = false };
            JObject response = await TeamsServiceAPI.InviteUser(emails[0], inviteTeam, MakeAdminBtn.IsChecked.Value);
            Mouse.OverrideCursor = null;
            if (response != null) {
                App.ShowMessage(response["response"].ToString(), true);
                InviteEmail.Text = "";
                DialogResult = true;
            }

            else {
                App.ShowMessage("Failed to invite user", true);
            }

            IsEnabled = true;

            Close();
        }
    }
}
