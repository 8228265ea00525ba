/*
 * Signs the user in and opens MainWindow. Online, the e-mail and password go to the service; after
 * a Google sign-in that still needs a password, the Google code and password go instead. Offline,
 * the password's hash must match the OfflineData setting, and the login reply saved by
 * OfflineDataManager stands in for the service's reply. Every reply passes through
 * User.Instance.ParseLoginResponse, and the result is one of three things: the main window, a
 * multi-factor code dialog, or an error message. Remembered credentials live in Settings.Default,
 * with the password DPAPI-protected.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using MahApps.Metro.Controls;
using Newtonsoft.Json.Linq;
using SyvaRa.DataObjects;
using SyvaRa.Properties;
using SyvaRa.WebServiceAPI;
using SyvaRa.Windows;

namespace SyvaRa
{
    /// <summary>
    /// The first window: signs in online, or offline against the offline copy, and opens the
    /// main window.
    /// </summary>
    public partial class SignInWindow : MetroWindow
    {
        /// <summary>
        /// Set when Google signed the user in but the account still needs its password.
        /// </summary>
        private bool IsGooglePasswordSignIn = false;

        public SignInWindow()
        {
            InitializeComponent();
        }

        private void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Email.Text = Settings.Default.Email;
            // A saved e-mail means Remember me was on last time, because RememberCredentials
            // stores an empty string otherwise.
            RememberMe.IsChecked = Email.Text.Length > 0;
            if (Email.Text.Length > 0)
            {
                User.Instance.email = Email.Text;
                try
                {
                    // If the stored password cannot be decrypted, the failure is only logged and
                    // sign-in goes on with an empty password box.
                    Password.Password = Utils.DecryptDPAPI(Settings.Default.Password);
                }
                catch (Exception ex)
                {
                    Log.Instance.WriteLine("SignInWindow - remembered password not read: " + ex.Message);
                }
            }
        }

        private async void SignIn_Click(object sender, RoutedEventArgs e)
        {
            Email.Text = Email.Text.Trim();
            string ErrorFields = string.Empty;
            // In the Google password step, the e-mail box was filled from Google and disabled, so
            // only the password is required. Each missing field name is appended on its own line.
            if (Email.Text.Length == 0 && !IsGooglePasswordSignIn) ErrorFields += "\nEmail";
            if (Password.Password.Length == 0) ErrorFields += "\nPassword";
            if (ErrorFields.Length > 0)
            {
                App.ShowMessage(App.LoadString("SignInFieldsEmpty") + ErrorFields, true);
                return;
            }
            if (!IsGooglePasswordSignIn && !Utils.IsValidEmail(Email.Text))
            {
                App.ShowMessage("InvalidEmailId", false);
                return;
            }

            JObject json = null;
            bool offline = Utils.IsOfflineMode();
            // Offline, the typed password is checked before any work: its hash must equal the
            // OfflineData setting.
            if (offline && Utils.GetPasswordHash(Password.Password) != (string)Settings.Default["OfflineData"])
            {
                App.ShowMessage("Incorrect email or password.", true);
                return;
            }

            SetBusy(true);
            if (offline)
            {
                User.Instance.email = Email.Text;
                try
                {
                    // If the offline data is missing or is not JSON, json stays null and is still
                    // handed to ParseLoginResponse.
                    json = JObject.Parse(OfflineDataManager.GetLoginData());
                }
                catch (Exception ex)
                {
                    Log.Instance.WriteLine("SignInWindow - no offline sign-in for " + Email.Text + ": " + ex.Message);
                }
            }
            else if (IsGooglePasswordSignIn)
                json = await TeamsServiceAPI.LoginWithGooglePassword(User.Instance.googleCode, Password.Password, true);
            else
                json = await TeamsServiceAPI.Login(Email.Text, Password.Password);

            // The password is stored on User.Instance before the reply is parsed, whatever the
            // outcome.
            User.Instance.Password = Password.Password;
            var reply = new ErrorObj { Code = ErrorObj.ErrorCode.Success, Message = "" };
            await User.Instance.ParseLoginResponse(reply, json);
            SetBusy(false);

            if (reply.Code == ErrorObj.ErrorCode.Success)
            {
                RememberCredentials();
                ShowMainWindow();
            }
            else if (User.Instance.IsMultiFactorForced)
            {
                // After a challenge, MultiFactorCodeWindow opens MainWindow itself. This window
                // therefore only saves the credentials and closes when the dialog reports true.
                if (new MultiFactorCodeWindow { Owner = this }.ShowDialog() == true)
                {
                    RememberCredentials();
                    Close();
                }
            }
            else
            {
                App.ShowMessage(reply.Message, true);
            }
        }

        private void SetBusy(bool busy)
        {
            LoginProgress.IsActive = busy;
            // Disabling the button during a request stops a second click from starting a second
            // login.
            SignInBtn.IsEnabled = !busy;
        }

        /// <summary>
        /// Keeps the e-mail and the DPAPI-protected password for the next start, or forgets them.
        /// </summary>
        private void RememberCredentials()
        {
            bool remember = RememberMe.IsChecked == true;
            // With Remember me off, both settings are cleared, so the next start shows an empty
            // form.
            Settings.Default.Email = remember ? User.Instance.email : "";
            Settings.Default.Password = remember ? Utils.EncryptDPAPI(Password.Password) : "";
            Settings.Default.Save();
        }

        private void ShowMainWindow()
        {
            var window = new MainWindow();
            // The new window is shown and made the main window before this one closes, so an open
            // main window exists throughout.
            Application.Current.MainWindow = window;
            window.Show();
            Close();
        }

        private void GoogleSignIn_Click(object sender, RoutedEventArgs e)
        {
            var google = new GoogleOAuthWindow(true) { Owner = this };
            if (google.ShowDialog() != true)
                return;
            // A MainWindow already set as the application's main window means the Google sign-in
            // finished and this window only closes. An oauthCode of "0" instead switches the form
            // to the password step.
            if (Application.Current.MainWindow is MainWindow)
            {
                Close();
            }
            else if (User.Instance.oauthCode == "0")
            {
                // From now on, SignIn_Click sends the Google code with the typed password and
                // skips the e-mail checks.
                IsGooglePasswordSignIn = true;
                Email.Text = google.Email;
                Email.IsEnabled = false;
                GooglePasswordNote.Visibility = Visibility.Visible;
                Password.Focus();
            }
        }

        private void SignUp_Click(object sender, RoutedEventArgs e)
        {
            new SignUpWindow().Show();
            Close();
        }

        private void ForgotPassword_Click(object sender, RoutedEventArgs e)
        {
            new ForgotPasswordWindow { Owner = this }.ShowDialog();
        }

        private async void Server_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog blocks until the server window closes, so the connectivity check below
            // sees the new address.
            new ServerURLWindow { Owner = this }.ShowDialog();
            // The service host may have changed: look again whether it can be reached.
            ((App)Application.Current).IsInternetConnected = await Task.Factory.StartNew(() => Utils.IsInternetConnected());
        }
    }
}
