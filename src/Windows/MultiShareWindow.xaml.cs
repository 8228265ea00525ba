/*
 * Lets the user choose organization members and teams, then shares a fixed list of record ids with
 * all of them in one service call. The constructor keeps the record ids, and InitializeScreen
 * loads the members asynchronously, drops the signed-in user and opens the user tab. The two tab
 * buttons point ShareListBox at AllUsers or AllTeams and set IsUsersSelected, which decides
 * whether row clicks and the select-all button edit SelectedUsers or SelectedTeams. The window is
 * its own DataContext, so the OnPropertyChanged calls are what refresh the bindings. Share_Click
 * sends both id sets, and on success it clears them, closes the window and refreshes the owner.
 */
using MahApps.Metro.Controls;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SyvaRa.DataObjects;
using SyvaRa.WebServiceAPI;

namespace SyvaRa.Windows
{
    public partial class MultiShareWindow : MetroWindow, System.ComponentModel.INotifyPropertyChanged
    {
        #region Observable

        ObservableCollection<Member> _AllUsers = new ObservableCollection<Member>();
        ObservableCollection<Team> _AllTeams = new ObservableCollection<Team>();
        /// <summary>
        /// Chosen ids are kept here rather than in the list box's own selection, so picks on both
        /// tabs survive tab switches and are sent together.
        /// </summary>
        ObservableCollection<int> _SelectedTeams = new ObservableCollection<int>();
        ObservableCollection<int> _SelectedUsers = new ObservableCollection<int>();
        /// <summary>
        /// Starts true to match InitializeScreen, which opens on the user tab.
        /// </summary>
        bool _IsUsersSelected = true;
        private string _selectionTitle = "Select All";

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }

        public ObservableCollection<Member> AllUsers
        {
            get { return this._AllUsers; }
            set
            {
                this._AllUsers = value;
                OnPropertyChanged("AllUsers");
                // Also raised here because the SelecteAllRowHeight getter depends on the
                // collection's count.
                OnPropertyChanged("SelecteAllRowHeight");
            }
        }

        public ObservableCollection<Team> AllTeams
        {
            get { return this._AllTeams; }
            set
            {
                this._AllTeams = value;
                OnPropertyChanged("AllTeams");
                OnPropertyChanged("SelecteAllRowHeight");
            }
        }

        public ObservableCollection<int> SelectedTeams
        {
            get { return this._SelectedTeams; }
            set
            {
                this._SelectedTeams = value;
                OnPropertyChanged("SelectedTeams");
            }
        }

        public ObservableCollection<int> SelectedUsers
        {
            get { return this._SelectedUsers; }
            set
            {
                this._SelectedUsers = value;
                OnPropertyChanged("SelectedUsers");
            }
        }

        public bool IsUsersSelected
        {
            get { return this._IsUsersSelected; }
            set
            {
                this._IsUsersSelected = value;
                OnPropertyChanged("IsUsersSelected");
            }
        }

        int _selecteAllRowHeight;
        /// <summary>
        /// Returns 40 when the list on the current tab has items; otherwise it returns whatever was
        /// last assigned through the setter, 0 by default.
        /// </summary>
        public int SelecteAllRowHeight
        {
            get
            {
                if (IsUsersSelected && AllUsers.Count > 0)
                {
                    return 40;
                }
                else if (!IsUsersSelected && AllTeams.Count > 0)
                {
                    return 40;
                }
                else
                {
                    return this._selecteAllRowHeight;
                }
            }
            set
            {
                this._selecteAllRowHeight = value;
                this.OnPropertyChanged("SelecteAllRowHeight");
            }
        }

        bool _isSelectAll;
        public bool IsSelectAll
        {
            get { return this._isSelectAll; }
            set
            {
                // Only the two values derived from this flag are notified; no change event is
                // raised for IsSelectAll itself.
                this._isSelectAll = value;
                OnPropertyChanged("ImgPath");
                OnPropertyChanged("SelectionTitle");
            }
        }

        public string SelectionTitle
        {
            get
            {
                // Recomputed from IsSelectAll on every read, so a value stored through the setter
                // is overwritten on the next read.
                return this._selectionTitle = this.IsSelectAll ? "Deselect All" : "Select All";
            }
            set
            {
                this._selectionTitle = value;
                this.OnPropertyChanged("SelectionTitle");
            }
        }

        public string ImgPath
        {
            get
            {
                return !IsSelectAll ? "/Resources/images/Checkbox-UnActive.png" : "/Resources/images/Checkbox-Active.png";
            }
        }
        #endregion 

        /// <summary>
        /// Ids of the records being shared, passed unchanged to the service on Share.
        /// </summary>
        private List<int> SelectedRecords;

        /// <summary>
        /// Advance share initlizer
        /// </summary>
        public MultiShareWindow(List<int> aSelectedRecords)
        {
            SelectedRecords = aSelectedRecords;
            InitializeComponent();

            // Called after InitializeComponent because it reaches named controls. It is async
            // void, so the constructor returns before the members arrive.
            InitializeScreen();
        }

        /// <summary>
        /// SharePopup show all user
        /// </summary>

        async void InitializeScreen()
        {
            // Set before the await so bindings work while the member list is still loading.
            this.DataContext = this;
            object obj = await ViewModel.Instance.GetOrganizationUsers();
            // Assumes the view model returns an ObservableCollection<Member>; any other type makes
            // this cast throw.
            this.AllUsers = (ObservableCollection<Member>)obj;

            // Requires exactly one member with the signed-in user's id, because Single throws on
            // zero or on several matches.
            this.AllUsers.Remove(this.AllUsers.Where(m => m.Id == User.Instance.id).Single());

            // Must run after the setter above, because the setter replaced the collection object
            // that ItemsSource has to point at.
            ShowUserList();
        }

        public void ShowIndicator()
        {
            RecordProgressContainer.Visibility = Visibility.Visible;
        }

        public void HideIndicator()
        {
            RecordProgressContainer.Visibility = Visibility.Collapsed;
        }

        private void CancelShare_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private async void Share_Click(object sender, RoutedEventArgs e)
        {
            ShowIndicator();
            // Sends the selected user ids, team ids and record ids in one call. The indicator
            // covers the wait.
            JObject result = await TeamsServiceAPI.MultiShareRecords(SelectedUsers, SelectedTeams, SelectedRecords);
            HideIndicator();

            // A null result shows nothing, and the window stays open with the selections intact.
            if (result != null)
            {
                // Any status other than "error" counts as success.
                if (result["status"].ToString() != "error")
                {

                    App.ShowMessage("Records shared successfully", true);
                    SelectedUsers.Clear();
                    SelectedTeams.Clear();

                    OnPropertyChanged("SelectedTeams");
                    OnPropertyChanged("SelectedUsers");

                    ShareListBox.SelectedItems.Clear();

                    // The owner is read before Close and cast to MainWindow, so the refresh can
                    // still run after this window has closed.
                    MainWindow owner = (MainWindow)this.Owner;
                    this.Close();

                    await owner.RefreshfromServer();
                }
                else
                {
                    // On error the service's response text is shown, and the selections are kept
                    // so the user can retry.
                    App.ShowMessage(result["response"].ToString(), true);
                }
            }
        }

        private void btnUser_Click(object sender, RoutedEventArgs e)
        {
            ShowUserList();
        }

        private void ShowUserList()
        {
            btnUser.Foreground = Brushes.Green;
            btnTeam.Foreground = Brushes.Black;
            brdrUser.Background = Brushes.Green;
            brdrTeam.Background = Brushes.LightGray;

            ShareListBox.ItemsSource = AllUsers;
            IsUsersSelected = true;
            // Equal counts switch the button to "Deselect All". For example, 3 of 3 members
            // selected gives true, and 2 of 3 gives false.
            IsSelectAll = SelectedUsers.Count == AllUsers.Count ? true : false;
            OnPropertyChanged("SelecteAllRowHeight");
        }

        private void btnTeam_Click(object sender, RoutedEventArgs e)
        {
            btnTeam.Foreground = Brushes.Green;
            btnUser.Foreground = Brushes.Black;
            brdrUser.Background = Brushes.LightGray;
            brdrTeam.Background = Brushes.Green;
            // Teams are reloaded from the current user on every click. Team selections are stored
            // by id, so they still apply to the reloaded list.
            AllTeams = User.Instance.MyTeams;
            ShareListBox.ItemsSource = AllTeams;
            IsUsersSelected = false;
            IsSelectAll = SelectedTeams.Count == AllTeams.Count ? true : false;
            OnPropertyChanged("SelecteAllRowHeight");
           
        }

        /// <summary>
        /// A row click toggles one id in the set for the active tab. The row's Tag must hold a
        /// Member on the user tab and a Team on the team tab, or the cast throws.
        /// </summary>
        private void StackPanel_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            StackPanel gridRow = (StackPanel)sender;

            if (IsUsersSelected)
            {
                Member lMember = (Member)gridRow.Tag;
                if (SelectedUsers.IndexOf(lMember.Id) != -1)
                {
                    SelectedUsers.Remove(lMember.Id);
                }
                else
                {
                    SelectedUsers.Add(lMember.Id);
                }
                // Ids are added only when they are absent, so the set has no duplicates and equal
                // counts mean every listed member is selected.
                IsSelectAll = SelectedUsers.Count == AllUsers.Count ? true : false;
                // Changing a collection's contents raises no property change for the property
                // itself, so the change is raised here to refresh bindings on SelectedUsers.
                OnPropertyChanged("SelectedUsers");
            }
            else
            {
                Team lTeam = (Team)gridRow.Tag;
                if (SelectedTeams.IndexOf(lTeam.Id) != -1)
                {
                    SelectedTeams.Remove(lTeam.Id);
                }
                else
                {
                    SelectedTeams.Add(lTeam.Id);
                }
                IsSelectAll = SelectedTeams.Count == AllTeams.Count ? true : false;
                OnPropertyChanged("SelectedTeams");
            }
        }

        private void SelectAllBtn_Click(object sender, RoutedEventArgs e)
        {
            // The flag is flipped first, and the collection is then brought into line with it.
            IsSelectAll = !IsSelectAll;
            if (this._IsUsersSelected)
            {
                // With an empty list the flag still flips, but no ids change.
                if (AllUsers.Count > 0)
                {
                    if (IsSelectAll)
                    {
                        foreach (Member user in AllUsers)
                        {
                            // The check keeps ids unique, so the count comparisons used elsewhere
                            // stay valid.
                            if (SelectedUsers.IndexOf(user.Id) == -1)
                            {
                                SelectedUsers.Add(user.Id);
                            }
                        }
                    }
                    else
                    {
                        // Removes only the ids shown on this tab. The other tab's selections stay
                        // unchanged.
                        foreach (Member user in AllUsers)
                        {
                            SelectedUsers.Remove(user.Id);
                        }
                    }
                    OnPropertyChanged("SelectedUsers");
                }
            }

            else
            {
                if (AllTeams.Count > 0)
                {
                    if (IsSelectAll)
                    {
                        foreach (Team team in AllTeams)
                        {
                            if (SelectedTeams.IndexOf(team.Id) == -1)
                            {
                                SelectedTeams.Add(team.Id);
                            }
                        }
                    }
                    else
                    {
                        foreach (Team team in AllTeams)
                        {
                            SelectedTeams.Remove(team.Id);
                        }
                    }
                    // Raised for the same reason as the user branch, since adding or removing ids
                    // does not notify the SelectedTeams property.
                    OnPropertyChanged("SelectedTeams");
                }
            }
        }
    }
}
