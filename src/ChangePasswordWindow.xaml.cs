/*
 * Checks a new password against the signed-in user's password policy, then asks the web service to
 * change it. Only the first rule that fails in the else-if chain is reported, so the user fixes
 * one problem at a time. On success the new password replaces the in-memory one and the copies
 * kept in settings, which are then saved.
 */
using MahApps.Metro.Controls;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using SyvaRa.DataObjects;
using SyvaRa.Properties;
using SyvaRa.WebServiceAPI;

namespace SyvaRa
{
    /// <summary>
    /// Interaction logic for ChangePasswordWindow.xaml
    /// </summary>
    public partial class ChangePasswordWindow : MetroWindow
    {
        public ChangePasswordWindow()
        {
            InitializeComponent();
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            // These are the ASCII punctuation characters, and at least one of them counts as a
            // symbol for the symbol rule.
            var szSpecialCharacters = "!\"#$%&'()*+,-./:;<=>?@[\\]^_`{|}~".ToCharArray();

            if (CurrentPassword.Password.Length == 0)
            {
                App.ShowMessage("Please fill current password field", true);
            }
            else if (NewPassword.Password.Length == 0)
            {
                App.ShowMessage("Please fill new password field", true);
            }
            else if (ConfirmPassword.Password.Length == 0)
            {
                App.ShowMessage("Please fill confirm password field", true);
            }
            else if (ConfirmPassword.Password != NewPassword.Password)
            {
                App.ShowMessage("Password didn't Match", true);
            }
            else if (NewPassword.Password.Length < User.Instance.PasswordLength)
            {
                App.ShowMessage("Password should contain atleast " + User.Instance.PasswordLength + " characters", true);
            }
            else if (NewPassword.Password.Length > 32)
            {
                App.ShowMessage("Password length should not be greater than 32 characters", true);
            }
            else if (NewPassword.Password.Any(char.IsDigit) == false && User.Instance.PasswordHasNumbers)
            {
                App.ShowMessage("Password should contain at least one numeric value", true);
            }
            else if (NewPassword.Password.IndexOfAny(szSpecialCharacters) == -1 && User.Instance.PasswordHasSymbols)
            {
                App.ShowMessage("Password should contain at least one special character", true);
            }
            else
            {
                // The wait cursor is shown for the duration of the server call and cleared right
                // after it.
                Mouse.OverrideCursor = Cursors.Wait;
                var result = await TeamsServiceAPI.ChangePassword(CurrentPassword.Password, NewPassword.Password);
                Mouse.OverrideCursor = null;
                // A null result and an "error" status both get the same message, so a network
                // failure reads as a wrong current password.
                if (result == null || result["status"].ToString() == "error")
                {
                    App.ShowMessage("Incorrect password. Please try again", true);
                }
                else
                {
                    // Signing in again after a 401, the offline copy and the remembered password take the new one.
                    User.Instance.Password = NewPassword.Password;
                    // The encrypted password is rewritten only if one was remembered before, so
                    // changing the password never turns on "remember me".
                    if (Settings.Default.Password.Length > 0)
                        Settings.Default.Password = Utils.EncryptDPAPI(NewPassword.Password);
                    // The offline hash is refreshed only when offline mode is on, so the new
                    // password still works for offline sign-in.
                    if (Settings.Default.IsOfflineEnabled)
                        Settings.Default.OfflineData = Utils.GetPasswordHash(NewPassword.Password);
                    Settings.Default.Save();
                    App.ShowMessage("Password changed successfully", true);
                    this.Close();
                }
            }
        }
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
