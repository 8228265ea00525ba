using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using MahApps.Metro.Controls;
using Newtonsoft.Json.Linq;
using SyvaRa.DataBinding;
using SyvaRa.DataObjects;
using SyvaRa.Properties;
using SyvaRa.WebServiceAPI;

namespace SyvaRa
{
    /// <summary>
    /// The main window: the record lists on the left, the record details on the right, and the way
    /// into the settings, organization, record type, sharing and activity windows.
    /// </summary>
    public partial class MainWindow : MetroWindow, ICallacks, ICallbackCriticalAuthError
    {
        private ObservableCollection<Record>[] RecordLists = new ObservableCollection<Record>[4];
        private bool SessionEnded, SaveAsked, SelectingInCode;

        public MainWindow()
        {
            InitializeComponent();
            Custom.RecordDetailsControl.callbacks = this;
            RecordDetails.Owner = this;
            TeamsServiceAPI.refCallbackCriticalAuthError = this;
            // The details and their toolbar are shown only while a record, or a new one, is in them.
            RecordDetails.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == "CurrentRecord")
                    RecordDetails.Visibility = RecordDetails.CurrentRecord == null ? Visibility.Hidden : Visibility.Visible;
            };
        }

        private async void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {
            App.SendAnalyticsScreenView("MainWindow");
            await LoadTemplates();
            await RefreshfromServer();
            if (Settings.Default.IsOfflineEnabled && ((App)Application.Current).IsInternetConnected)
                Utils.CacheData();
        }

        /// <summary>
        /// A save chosen in the unsaved-changes question cancels this close; the window closes
        /// once the save has succeeded.
        /// </summary>
        private async void MetroWindow_Closing(object sender, CancelEventArgs e)
        {
            if (SessionEnded || SaveAsked)
                return;
            var answer = RecordDetails.SaveRecordIfModified();
            e.Cancel = !answer.IsCompleted || !answer.Result;
            if (answer.IsCompleted || !await answer)
                return;
            SaveAsked = true;
            Close();
        }

        public void ShowGlobalProgress(bool show)
        {
            GlobalProgress.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            GlobalProgressRing.IsActive = show;
        }

        /// <summary>
        /// Loads the record types for the type list of the details view; the reply is kept for the
        /// offline copy.
        /// </summary>
        public async Task LoadTemplates()
        {
            JObject json = Utils.IsOfflineMode() ? await OfflineDataManager.GetAllTemplates() : await TeamsServiceAPI.GetRecordTypes();
            if (json == null || json["response"] == null)
                return;
            User.Instance.TemplatesJson = json;
            var types = JSONParser.ParseRecordTypes(json);
            GlobalData.SetAllRecords(types);
            RecordDetails.RecordTypeList = types;
            RecordDetails.TypesCombo.ItemsSource = types;
        }

        /// <summary>
        /// Reloads the four record lists and shows the one whose tab is selected. The record in the
        /// details stays selected and, unless it is being edited, is shown as the service now has it.
        /// </summary>
        public async Task RefreshfromServer()
        {
            ShowGlobalProgress(true);
            JObject json = Utils.IsOfflineMode() ? await OfflineDataManager.GetAllRecords() : await TeamsServiceAPI.GetAllRecords();
            JSONParser.Parse(json, (all, my, shared, favorite) => RecordLists = new[] { all, my, shared, favorite });
            foreach (var record in RecordLists[0])
                record.LoadIcon();
            ShowSelectedList();
            var shown = RecordDetails.CurrentRecord;
            if (shown != null && shown.Id != 0)
            {
                var listed = SelectInList(shown.Id);
                if (listed != null && !RecordDetails.IsEditing)
                    await RecordDetails.ShowRecord(listed, null);
            }
            ShowGlobalProgress(false);
        }

        /// <summary>
        /// Selects the listed record with this id without starting RecordsList_SelectionChanged.
        /// </summary>
        private Record SelectInList(int id)
        {
            SelectingInCode = true;
            RecordsList.SelectedItem = RecordsList.Items.Cast<Record>().FirstOrDefault(r => r.Id == id);
            SelectingInCode = false;
            return RecordsList.SelectedItem as Record;
        }

        private void ShowSelectedList()
        {
            var view = new ListCollectionView(RecordLists[ListTabs.SelectedIndex < 0 ? 0 : ListTabs.SelectedIndex] ?? new ObservableCollection<Record>());
            view.GroupDescriptions.Add(new PropertyGroupDescription("TypeId", new TypeNameCastingForGrouping()));
            RecordsList.ItemsSource = view;
        }

        private void ListTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.Source == ListTabs && IsLoaded)
                ShowSelectedList();
        }

        private async void RecordsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var record = RecordsList.SelectedItem as Record;
            if (SelectingInCode || record == null || RecordsList.SelectedItems.Count != 1 || !await RecordDetails.SaveRecordIfModified())
                return;
            RecordDetails.IsEditing = false;
            // A save reloads the lists and selects the saved record: the clicked one is selected again.
            await RecordDetails.ShowRecord(SelectInList(record.Id) ?? record, null);
        }

        private async void NewRecordBtn_Click(object sender, RoutedEventArgs e)
        {
            if (!await RecordDetails.SaveRecordIfModified())
                return;
            RecordDetails.TypesCombo.SelectedIndex = -1;
            RecordDetails.CurrentRecord = new Record();
            StartEditing();
        }

        private void StartEditing()
        {
            RecordDetails.IsEditing = true;
            RecordDetails.PrepareEditView();
            RecordDetails.RecordDetailsGrid.Visibility = Visibility.Visible;
        }

        private void ShareSelectedBtn_Click(object sender, RoutedEventArgs e)
        {
            var ids = RecordsList.SelectedItems.Cast<Record>().Select(r => r.Id).ToList();
            if (ids.Count == 0)
            {
                App.ShowMessage("Please select the records to share", true);
                return;
            }
            new Windows.MultiShareWindow(ids) { Owner = this }.ShowDialog();
        }

        private void ActivityBtn_Click(object sender, RoutedEventArgs e)
        {
            var record = RecordsList.SelectedItem as Record;
            if (record == null)
            {
                App.ShowMessage("Please select a record", true);
                return;
            }
            new RecordActivityWindow(record.Id) { Owner = this }.ShowDialog();
        }

        private void SettingsMenu_Click(object sender, RoutedEventArgs e)
        {
            new UserSettingsWindow { Owner = this }.ShowDialog();
        }

        private void OrganizationMenu_Click(object sender, RoutedEventArgs e)
        {
            new OrgSettingsWindow(OrgSettingsWindow.OrgTabIndex.DetailsTab) { Owner = this }.ShowDialog();
        }

        private void RecordTypesMenu_Click(object sender, RoutedEventArgs e)
        {
            new Windows.ManageTypesWindow { Owner = this }.ShowDialog();
        }

        private void UpdatesMenu_Click(object sender, RoutedEventArgs e)
        {
            ((App)Application.Current).Update();
        }

        private async void SignOutMenu_Click(object sender, RoutedEventArgs e)
        {
            await SignOut();
        }

        private async Task SignOut()
        {
            // Asked before signing out, so a save still has the session.
            if (!await RecordDetails.SaveRecordIfModified())
                return;
            SaveAsked = true;
            await TeamsServiceAPI.Logout();
            Utils.clearSettingsProperties();
            ShowSignIn();
        }

        /// <summary>
        /// Opens the sign-in window once, however the session ended (signed out, expired, or a
        /// failed re-sign-in, also one during the sign-out itself).
        /// </summary>
        private void ShowSignIn()
        {
            if (SessionEnded)
                return;
            SessionEnded = true;
            var signIn = new SignInWindow();
            Application.Current.MainWindow = signIn;
            signIn.Show();
            Close();
        }

        /// <summary>
        /// Signing in again failed: back to the sign-in window once, without calling the service,
        /// however many requests failed together.
        /// </summary>
        public void OnCriticalAuthError()
        {
            if (SessionEnded)
                return;
            Utils.clearSettingsProperties();
            ShowSignIn();
        }

        #region ICallacks

        public void OnEditRecord(Record record)
        {
            RecordDetails.TypesCombo.SelectedIndex = -1;
            RecordDetails.IsEditing = true;
            RecordDetails.PreEditRecord();
        }

        public async void OnCancelEdit()
        {
            RecordDetails.IsEditing = false;
            var record = RecordsList.SelectedItem as Record;
            RecordDetails.CurrentRecord = null;
            if (record == null)
                RecordDetails.RecordDetailsGrid.Visibility = Visibility.Hidden;
            else
                await RecordDetails.ShowRecord(record, null);
        }

        public async Task OnSaveRecordSuccess(Record record, bool isNew)
        {
            RecordDetails.IsEditing = false;
            await RefreshfromServer();
        }

        public void OnDeleteRecordSuccess(Record record)
        {
            OfflineDataManager.DeleteRecord(record.Id);
            RecordDetails.IsEditing = false;
            RecordDetails.CurrentRecord = null;
            RecordDetails.RecordDetailsGrid.Visibility = Visibility.Hidden;
        }

        public async void OnRefreshFromServer()
        {
            await RefreshfromServer();
        }

        /// <summary>
        /// The copy keeps its record's type: the combo shows it without putting the type's
        /// template over the copied fields.
        /// </summary>
        public void OnDupicateRecord(Record record)
        {
            RecordDetails.CurrentRecord = record;
            RecordDetails.TypesCombo.SelectionChanged -= RecordDetails.TypesCombo_SelectionChanged;
            RecordDetails.TypesCombo.SelectedItem = RecordDetails.RecordTypeList.FirstOrDefault(t => t.Id == record.TypeId);
            RecordDetails.TypesCombo.SelectionChanged += RecordDetails.TypesCombo_SelectionChanged;
            StartEditing();
        }

        public void OnSessionExpired()
        {
            ShowSignIn();
        }

        #endregion
    }
}
