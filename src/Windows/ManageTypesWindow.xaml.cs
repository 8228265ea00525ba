/*
 * Shows the record types in GlobalData.AllRecords and opens AddCustomTypesWindow to add one or to
 * edit the selected one. Deleting asks for confirmation and calls the service. On success, the
 * owning MainWindow reloads through LoadTemplates, and then the list is bound again. The window
 * must be shown with a MainWindow as its Owner, because Delete_Click casts Owner to that type.
 */
using System.Windows;
using MahApps.Metro.Controls;
using Newtonsoft.Json.Linq;
using SyvaRa.DataBinding;
using SyvaRa.DataObjects;
using SyvaRa.WebServiceAPI;

namespace SyvaRa.Windows
{
    /// <summary>
    /// Lists the record types and adds, edits or deletes them. Owned by the main window, whose
    /// type list is reloaded after each change.
    /// </summary>
    public partial class ManageTypesWindow : MetroWindow
    {
        public ManageTypesWindow()
        {
            InitializeComponent();
        }

        private void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {
            FetchData();
        }

        /// <summary>
        /// Shows the record types the main window last loaded.
        /// </summary>
        public void FetchData()
        {
            // Setting ItemsSource to null first forces the list to rebind. Without it, assigning
            // the same AllRecords instance again would not refresh the items.
            TypesList.ItemsSource = null;
            TypesList.ItemsSource = GlobalData.AllRecords;
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            new AddCustomTypesWindow(null) { Owner = this }.ShowDialog();
        }

        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            var type = TypesList.SelectedItem as RecordType;
            if (type != null)
                new AddCustomTypesWindow(type) { Owner = this }.ShowDialog();
        }

        private async void Delete_Click(object sender, RoutedEventArgs e)
        {
            var type = TypesList.SelectedItem as RecordType;
            // Nothing happens when no row is selected or when the user answers No.
            if (type == null || MessageBox.Show("Delete the record type " + type.Name + "?", "Delete type?", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                return;
            JObject response = await TeamsServiceAPI.DeleteCustomType(type.Id);
            // A null response and any status other than "success" both stop here. The message
            // shows the service's "response" text when there is a reply, and a fixed text
            // otherwise.
            if (response == null || (string)response["status"] != "success")
            {
                App.ShowMessage(response == null ? "Failed to delete the record type" : (string)response["response"], true);
                return;
            }
            await ((MainWindow)Owner).LoadTemplates();
            FetchData();
        }
    }
}
