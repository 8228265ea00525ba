/*
 * Reads a numeric sign-in code and sends it to Verify2FCode, together with the ChallengeToken kept
 * from the challenged sign-in. ParseLoginResponse then fills an ErrorObj that starts as Success.
 * On success, a new MainWindow becomes the application's main window, and this dialog closes with
 * DialogResult true, which SignInWindow takes as a finished sign-in.
 */
using System.Windows;
using MahApps.Metro.Controls;
using Newtonsoft.Json.Linq;
using SyvaRa.DataObjects;
using SyvaRa.WebServiceAPI;

namespace SyvaRa.Windows
{
    /// <summary>
    /// Asks for the sign-in code of a login that was challenged, and opens the main window once it
    /// is verified.
    /// </summary>
    public partial class MultiFactorCodeWindow : MetroWindow
    {
        public MultiFactorCodeWindow()
        {
            InitializeComponent();
        }

        private async void Verify_Click(object sender, RoutedEventArgs e)
        {
            int code;
            // Leading zeros do not survive the parse: "012345" is sent as 12345.
            if (!int.TryParse(Code.Text.Trim(), out code))
            {
                App.ShowMessage("The code is a number. Please enter it again.", true);
                return;
            }
            // The button stays disabled until the reply arrives, so a second click cannot send the
            // code twice.
            Progress.IsActive = true;
            VerifyBtn.IsEnabled = false;
            JObject json = await TeamsServiceAPI.Verify2FCode(User.Instance.ChallengeToken, code, TrustDevice.IsChecked == true);
            var reply = new ErrorObj { Code = ErrorObj.ErrorCode.Success, Message = "" };
            await User.Instance.ParseLoginResponse(reply, json);
            Progress.IsActive = false;
            VerifyBtn.IsEnabled = true;
            if (reply.Code != ErrorObj.ErrorCode.Success)
            {
                App.ShowMessage(reply.Message, true);
                return;
            }
            var window = new MainWindow();
            Application.Current.MainWindow = window;
            window.Show();
            // Setting DialogResult both closes the dialog and returns true from ShowDialog. This
            // only works because the window was opened with ShowDialog.
            DialogResult = true;
        }
    }
}
