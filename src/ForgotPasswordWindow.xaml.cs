/*
 * Sends a password-reset request for the email address the user enters. The address is trimmed and
 * checked locally first. When the service reports success, its response text is shown in gray, the
 * input controls are hidden, and a dismiss button becomes the default button. Any other status
 * shows the response text as an error.
 */
using MahApps.Metro.Controls;
using Newtonsoft.Json.Linq;
using System.Windows;
using System.Windows.Media;
using SyvaRa.WebServiceAPI;

namespace SyvaRa
{
    /// <summary>
    /// Interaction logic for ForgotPasswordWindow.xaml
    /// </summary>
    public partial class ForgotPasswordWindow : MetroWindow
    {
        public ForgotPasswordWindow()
        {
            InitializeComponent();
        }

        private async void OK_Click(object sender, RoutedEventArgs e)
        {
            //validate email
            PasswordResetEmail.Text = PasswordResetEmail.Text.Trim();
            // The text box is updated with the trimmed value first, so the service receives the
            // same address the user now sees.
            if (Utils.IsValidEmail(PasswordResetEmail.Text))
            {
                var result = await TeamsServiceAPI.AskResetPassword(PasswordResetEmail.Text);
                // A null result, meaning no usable response, leaves the window unchanged with no
                // message.
                if (result != null)
                {
                    if (result["status"].ToString() == "success")
                    {
                        ErrorMessage.Text = result["response"].ToString();
                        ErrorMessage.Visibility = Visibility.Visible;
                        // The gray foreground makes the success text look different from the
                        // default error styling used in the other branches.
                        ErrorMessage.Foreground = Brushes.DarkGray;
                        PasswordResetText.Visibility = Visibility.Collapsed;
                        PasswordResetNote.Visibility = Visibility.Collapsed;
                        PasswordResetEmail.Visibility = Visibility.Collapsed;
                        OK.Visibility = Visibility.Collapsed;
                        DismissBtn.Visibility = Visibility.Visible;
                        // Making the dismiss button the default lets Enter close the window once
                        // the request has been accepted.
                        DismissBtn.IsDefault = true;
                    }
                    else
                    {
                        // The foreground is left as it is here, so the service's failure text uses
                        // the error styling from the window's markup.
                        ErrorMessage.Text = result["response"].ToString();
                        ErrorMessage.Visibility = Visibility.Visible;
                    }
                }
            }
            else
            {
                ErrorMessage.Text = "Invalid email id.";
                ErrorMessage.Visibility = Visibility.Visible;
            }
        }

        private void DismissBtn_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
