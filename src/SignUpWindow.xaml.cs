/*
 * Handles account sign-up. SignUp_Click checks the form and then registers the user in one of two
 * ways. If GoogleSignUpBtn_Click has stored a Google user id, it makes two Google-linked service
 * calls; otherwise it makes one plain registration call. On success, and from the sign-in link, it
 * opens SignInWindow and closes this window. The Google path only applies when the Google button
 * is used before Sign Up.
 */
using System;
using System.Windows;
using Google.Apis.Auth.OAuth2;
using Newtonsoft.Json.Linq;

namespace SyvaRa
{
    /// <summary>
    /// Interaction logic for SignUpWindow.xaml
    /// </summary>
    public partial class SignUpWindow : MahApps.Metro.Controls.MetroWindow
    {
        /// <summary>
        /// Stays empty until the Google dialog returns an id; a non-empty value sends SignUp_Click
        /// down the Google path.
        /// </summary>
        string GoogleUserId = "";
        public SignUpWindow()
        {
            InitializeComponent();
        }


        private async void SignUp_Click(object sender, RoutedEventArgs e)
        {
            // The trimmed email is written back, so the validation and the service both see the
            // same text.
            Email.Text = Email.Text.Trim();
            // Collects one line per empty field so a single message lists them all; for example,
            // empty Email and Password gives "\nEmail\nPassword".
            string ErrorFields = string.Empty;
            string ret = "";
            string err = "";
            //Test for empty fields, they are "mandatory"
            if (Username.Text.Length == 0) ErrorFields += "\nUser Name";
            if (Email.Text.Length == 0) ErrorFields += "\nEmail";
            if (Password.Password.Length == 0) ErrorFields += "\nPassword";
            if (ConfirmPassword.Password.Length == 0) ErrorFields += "\nConfirm Password";
            if (ErrorFields.Length > 0)
            {
                App.ShowMessage(App.LoadString("SignInFieldsEmpty") + ErrorFields, true);
            }
            else if (!Utils.IsValidEmail(Email.Text))
            {
                App.ShowMessage("InvalidEmailId", false);
            }
            else if (Password.Password != ConfirmPassword.Password)
            {
                App.ShowMessage("ConfirmPasswordMismatch", false);
            }
            else if (Password.Password.Length < 8)
            {
                // Only reached once both passwords match, so for example a matching 7-character
                // pair stops here.
                App.ShowMessage("Passsword has to be atleast 8 characters long.", true);
            }
            else
            {
                // Shown while the service calls are awaited and hidden again before any result
                // message appears.
                LoginProgress.Visibility = System.Windows.Visibility.Visible;
                if (GoogleUserId.Length > 0)
                {
                    // The first call sends the stored auth code and id token with the typed name
                    // and email. Its "google_code" is then passed to a second call that sets the
                    // password.
                    JObject ret1 = await WebServiceAPI.TeamsServiceAPI.LoginWithGoogle(DataObjects.User.Instance.GoogleAuthCode, Username.Text, Email.Text, GoogleUserId, DataObjects.User.Instance.GoogleIdToken);
                    {
                        if (ret1["status"].ToString() == "success")
                        {
                            JObject ret2 = await WebServiceAPI.TeamsServiceAPI.LoginWithGooglePassword(ret1["google_code"].ToString(), Password.Password, false);
                            {
                                if (ret2["status"].ToString() != "success")
                                {
                                    // A failure in the second call reads "response", while a
                                    // failure in the first call reads "message".
                                    err = ret2["response"].ToString();
                                }
                            }
                        }
                        else
                        {
                            err = ret1["message"].ToString();
                        }
                    }
                }
                else
                {
                    JObject ret1 = await WebServiceAPI.TeamsServiceAPI.RegisterUser(Username.Text, Email.Text, Password.Password, "");
                    // A failure is only recognised when "status" is present and equals "error";
                    // any other status counts as success.
                    if (ret1["status"] != null && ret1["status"].ToString() == "error")
                    {
                        err = ret1["response"].ToString();
                    }

                    // The service's "response" text is kept so it can be shown after a successful
                    // registration. On the Google path ret stays empty, so no message is shown
                    // there.
                    ret = ret1["response"].ToString();
                }
                LoginProgress.Visibility = System.Windows.Visibility.Hidden;

                // An error keeps the window and what was typed, so the sign-up can be tried again;
                // otherwise the service's text is shown and sign-in opens.
                if (err.Length > 0)
                {
                    App.ShowMessage(err, true);
                    return;
                }
                if (ret.Length > 0) App.ShowMessage(ret, true);
                var signInWindow = new SignInWindow();
                signInWindow.Show();
                this.Close();
            }
        }

        private void GoogleSignUpBtn_Click(object sender, RoutedEventArgs e)
        {
            GoogleOAuthWindow googleOAuthWindow = new GoogleOAuthWindow(false);
            googleOAuthWindow.Owner = this;
            // ShowDialog blocks until the dialog closes, so the properties read below hold its
            // final values.
            googleOAuthWindow.ShowDialog();

            Username.Text = googleOAuthWindow.UserName;
            Email.Text = googleOAuthWindow.Email;
            GoogleUserId = googleOAuthWindow.GoogleUserId;

            // The typed name and email have already been overwritten with the dialog's values,
            // even when no id came back.
            if (GoogleUserId.Length > 0)
            {
                // Hiding the button stops the Google step from being run again.
                GoogleSignUpBtn.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                App.ShowMessage("GoogleOAuthFailure", false);
            }
        }

        private void SignInNow_Click(object sender, RoutedEventArgs e)
        {
            SignInWindow signInWindow = new SignInWindow();
            signInWindow.Show();
            this.Close();
        }

        private void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {

        }
    }
}
