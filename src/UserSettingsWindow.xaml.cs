/*
 * Settings dialog that shows the current user's name and email and the offline-data option. Name
 * and email boxes switch between read-only and editable through per-field Edit, Cancel and Save
 * buttons; each handler picks its action by the clicked button's Name, so the XAML names must
 * match the strings tested here. Edit actions and turning offline mode on need a connection,
 * checked through the App's IsInternetConnected. The offline checkbox writes straight to the
 * application settings and starts or clears the local cache through Utils, and Save_Click persists
 * the settings before closing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Net.NetworkInformation;
using SyvaRa.Properties;
using MahApps.Metro.Controls;
using SyvaRa.WebServiceAPI;

namespace SyvaRa
{
    public partial class UserSettingsWindow : MetroWindow
    {
        private bool IsWindowInitialized = false;

        public UserSettingsWindow()
        {
            InitializeComponent();
            NameTextBox.Text = DataObjects.User.Instance.name;
            EmailTextBox.Text = DataObjects.User.Instance.email;
            OfflineCheckbox.IsChecked = Properties.Settings.Default.IsOfflineEnabled;

            IsWindowInitialized = true;
        }

        /// <summary>
        /// Shared by the Edit buttons; with no connection it shows a message and returns, so no
        /// field opens for editing. Password changes go to a separate modal window owned by this
        /// one.
        /// </summary>
        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            if (!((App)Application.Current).IsInternetConnected)
            {
                App.ShowMessage("FeatureNotAvailable", false);
                return;
            }

            var button = (Button)sender;

            if (button.Name.Equals("NameEdit"))
            {
                NameTextBox.IsReadOnly = false;
            }
            else if (button.Name.Equals("PasswordEdit"))
            {
                var window = new ChangePasswordWindow();
                window.Owner = this;
                window.ShowDialog();
            }
            else if (button.Name.Equals("EmailEdit"))
            {
                EmailTextBox.IsReadOnly = false;
            }
            else if (button.Name.Equals("TimeoutEdit"))
            {
                
            }
        }

        /// <summary>
        /// Discards an edit by reloading the value from User.Instance and locking the box again.
        /// </summary>
        private void CancelField_Click(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;

            if (button.Name.Equals("NameCancel"))
            {
                NameTextBox.Text = DataObjects.User.Instance.name;
                NameTextBox.IsReadOnly = true;
            }
            else if (button.Name.Equals("EmailCancel"))
            {
                EmailTextBox.Text = DataObjects.User.Instance.email;
                EmailTextBox.IsReadOnly = true;
            }
            else if (button.Name.Equals("TimeoutCancel"))
            {
                
            }
        }

        /// <summary>
        /// Only returns the edited box to read-only; the text typed stays in the box.
        /// </summary>
        private void SaveField_Click(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;

            if (button.Name.Equals("NameSave"))
            {
                NameTextBox.IsReadOnly = true;
            }
            else if (button.Name.Equals("EmailSave"))
            {
                EmailTextBox.IsReadOnly = true;
            }
            else if (button.Name.Equals("TimeoutSave"))
            {
                
            }
        }

        /// <summary>
        /// Looks at the last character of the composed text and marks the event handled when it is
        /// not a digit, which stops it from being inserted.
        /// </summary>
        private void TimeoutTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (!Char.IsDigit(e.Text, e.Text.Length - 1))
            {
                e.Handled = true;
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Persists the current Settings values before closing; Cancel_Click closes without saving
        /// here, though the offline handlers save on their own.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            Properties.Settings.Default.Save();
            this.Close();
        }

        /// <summary>
        /// With no connection the box is unchecked again, which raises OfflineCheckbox_Unchecked
        /// and so also clears the offline setting and cache.
        /// </summary>
        private void OfflineCheckbox_Checked(object sender, RoutedEventArgs e)
        {
            if (IsWindowInitialized)
            {
                if (!((App)Application.Current).IsInternetConnected)
                {
                    App.ShowMessage("FeatureNotAvailable", false);
                    OfflineCheckbox.IsChecked = false;
                    return;
                }
                Properties.Settings.Default.IsOfflineEnabled = true;
                Properties.Settings.Default.Save();
                Utils.CacheData();
            }
        }

        /// <summary>
        /// Runs without the initialization guard: it clears the stored OfflineData value, saves and
        /// empties the local cache.
        /// </summary>
        private void OfflineCheckbox_Unchecked(object sender, RoutedEventArgs e)
        {
            Properties.Settings.Default.IsOfflineEnabled = false;
            Properties.Settings.Default["OfflineData"] = "";
            Properties.Settings.Default.Save();
            Utils.ClearCache();
        }
    }
}
