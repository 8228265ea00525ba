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
            JObject response = await TeamsServiceAPI.InviteUser(emails[0], AllTeamsListBox.SelectedItem as Team, MakeAdminBtn.IsChecked.Value);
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
