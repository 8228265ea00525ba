/*
 * Lets the user build a team from the organization's members. When the window initializes it
 * fetches the organization's users, shows them in a multi-select list and preselects every member
 * flagged as creator. The button then sends the selected members, the typed team name and the
 * signed-in user's organization id to the view model, closing the window only on success.
 */
using MahApps.Metro.Controls;
using System;
using System.Windows;
using System.Windows.Controls;
using SyvaRa.DataObjects;

namespace SyvaRa
{
    /// <summary>
    /// Interaction logic for AddTeamWindow.xaml
    /// </summary>
    public partial class AddTeamWindow : MetroWindow
    {
        public AddTeamWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs asynchronously after InitializeComponent, so the progress ring stays active while
        /// the member list loads.
        /// </summary>
        private async void MetroWindow_Initialized(object sender, EventArgs e)
        {
            Progress.IsActive = true;

            var dataObject = await ViewModel.Instance.GetOrganizationUsers();
            if (dataObject is ErrorObj)
            {
                var error = dataObject as ErrorObj;
                App.ShowMessage(error.Message, true);
                // The progress ring is still reset below after the window closes, because the
                // method carries on past this branch.
                this.Close();
            }
            else
            {
                var members = dataObject as System.Collections.ObjectModel.ObservableCollection<Member>;

                AllOrgMembersListBox.ItemsSource = members;
                // Clearing first keeps the preselection limited to creators, however the list was
                // bound before.
                AllOrgMembersListBox.SelectedItems.Clear();
                foreach (var member in members)
                {
                    if (member.IsCreator)
                    {
                        AllOrgMembersListBox.SelectedItems.Add(member);
                    }
                }
            }

            Progress.IsActive = false;
        }

        private async void AddTeamBtn_Click(object sender, RoutedEventArgs e)
        {
            Progress.IsActive = true;
            // Disabling the list freezes the selection while the request is in flight, since
            // SelectedItems is passed by reference.
            AllOrgMembersListBox.IsEnabled = false;

            var dataObject = await ViewModel.Instance.AddTeam(AllOrgMembersListBox.SelectedItems, this.TeamName.Text, User.Instance.OrgId);
            Progress.IsActive = false;
            AllOrgMembersListBox.IsEnabled = true;

            // A code of 0 means success; any other code keeps the window open and shows the
            // server's message.
            if (dataObject.Code == 0)
            {
                this.Close();
            }
            else
            {
                App.ShowMessage(dataObject.Message, true);
            }
        }
    }
}
