/*
 * Runs a Google sign-in inside an embedded browser and then logs the user in to the app's own
 * service. When the window loads, the browser goes to Google's authorization page. Each finished
 * page load checks the page title: a denial closes the window, and a title carrying a success code
 * starts the next step. That code is traded for tokens on a worker thread, the tokens are stored
 * on User.Instance, and name, email and subject are read from the validated ID token. Those values
 * go to the service login, whose reply decides whether the main window opens, a multi-factor
 * dialog appears, or the window just closes.
 */
using MahApps.Metro.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Google.Apis.Auth;
using Google.Apis.Auth.OAuth2;
using SyvaRa.DataObjects;
using SyvaRa.Windows;

namespace SyvaRa
{
    /// <summary>
    /// Interaction logic for GoogleOAuthWindow.xaml
    /// </summary>
    public partial class GoogleOAuthWindow : MetroWindow
    {
        // Used to indicate whether to login or not upon success
        private bool IsSignIn;

        /// <summary>
        /// Set from the validated ID token's subject on the worker thread; stays empty when the
        /// token is empty or validation yields nothing.
        /// </summary>
        public string GoogleUserId = "";

        /// <summary>
        /// Shows the progress ring and starts its animation while the token exchange and login run;
        /// HideIndicator reverses both.
        /// </summary>
        public void ShowIndicator()
        {
            ProgressRing.Visibility = Visibility.Visible;
            CtrlProgressRing.IsActive = true;
        }
        public void HideIndicator()
        {
            ProgressRing.Visibility = Visibility.Collapsed;
            CtrlProgressRing.IsActive = false;
        }

        /// <summary>
        /// Filled, together with GoogleUserId, from the ID token payload and passed to the service
        /// login; stays empty when no payload is obtained.
        /// </summary>
        public string UserName = "";
        public string Email = "";

        public GoogleOAuthWindow(bool isSignIn = true)
        {
            InitializeComponent();
            IsSignIn = isSignIn;
            // Hooks every navigation so that script error dialogs are suppressed for each page the
            // sign-in flow visits.
            WebBrowserView.Navigated += new System.Windows.Navigation.NavigatedEventHandler(WebBrowserView_Navigated);
        }
        void WebBrowserView_Navigated(object sender, NavigationEventArgs e)
        {

            // Important!!! Call this method after navigated! 
            HideScriptErrors(WebBrowserView, true);
        }
        public void HideScriptErrors(WebBrowser wb, bool hide)
        {

            // Reaches the private COM browser object behind the WPF WebBrowser through reflection;
            // if that field is not found, the method does nothing.
            var fiComWebBrowser = typeof(WebBrowser).GetField("_axIWebBrowser2",
                                BindingFlags.Instance | BindingFlags.NonPublic);

            if (fiComWebBrowser == null)
                return;

            object objComWebBrowser = fiComWebBrowser.GetValue(wb);

            // The control has not been loaded yet, so try again once it is
            if (objComWebBrowser == null)
            {
                // Each call made before the control loads adds another Loaded handler, so the
                // retry runs once per such call when loading happens.
                wb.Loaded += (o, s) =>
                {
                    HideScriptErrors(wb, hide);
                };

                return;
            }

            // Setting the COM Silent property to true stops the browser from raising script error
            // dialogs; passing false lets them show again.
            objComWebBrowser.GetType().InvokeMember("Silent",
                                                    BindingFlags.SetProperty,
                                                    null,
                                                    objComWebBrowser,
                                                    new object[] { hide });

            return;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // LoadCompleted is wired before navigating so the first page load is caught; the
            // browser stays hidden until a page has finished loading.
            WebBrowserView.LoadCompleted += new LoadCompletedEventHandler(WebBrowserView_LoadCompleted);
            WebBrowserView.Visibility = Visibility.Hidden;
            // Requests the email and profile scopes with response_type=code, so Google hands back
            // an authorization code for the redirect URI rather than tokens.
            WebBrowserView.Navigate("https://accounts.google.com/o/oauth2/v2/auth?scope=email profile&redirect_uri=" + Constants.GoogleRedirectURI + "&response_type=code&client_id=" + Constants.GoogleClientID);
        }

        private async void WebBrowserView_LoadCompleted(object sender, NavigationEventArgs e)
        {
            WebBrowserView.Visibility = Visibility.Visible;
            // browser.Document is declared as variable of type 'dynamic'
            dynamic document = WebBrowserView.Document;        //Get document of browser

            string content = document.documentElement.InnerHtml;
            string title = document.Title; //make document.title as string

            //If statement to know if redirected to fail page by stating 'access_denied'
            if (title.Contains("access_denied"))
            {
                // Close does not leave this method, so the success check below still runs against
                // the same title.
                this.Close();
            }

            //If statement to know if it is already redirected to successful page
            if (title.Contains("Success code="))
            {
                using (var client = new WebClient())
                {
                    ShowIndicator();

                    //Authorization code is whatever comes after "code="
                    string authCode = title.Substring(title.IndexOf("=") + 1);

                    // The code is everything after the first '=' in the title, so a title of
                    // "Success code=xyz" yields "xyz". That value goes into the form body for the
                    // authorization_code grant.
                    string tokenURI = "code=" + authCode + "&client_id=" + Constants.GoogleClientID + "&client_secret=" + Constants.GoogleSecretKey + "&redirect_uri=" + Constants.GoogleRedirectURI + "&grant_type=authorization_code";

                    WebBrowserView.Visibility = Visibility.Hidden;

                    // The blocking upload and the token validation run on a worker thread so the
                    // window stays responsive; fields set inside are read after the await, back on
                    // the UI thread.
                    await Task.Factory.StartNew(() =>
                    {
                        client.Headers.Add(HttpRequestHeader.ContentType, "application/x-www-form-urlencoded");
                        client.Headers.Add(HttpRequestHeader.AcceptCharset, "UTF-8");

                        // The request body is ASCII encoded, and the reply is decoded as ASCII
                        // before being parsed as JSON.
                        var checkoutArgs = ASCIIEncoding.ASCII.GetBytes(tokenURI);
                        var result = client.UploadData("https://www.googleapis.com/oauth2/v4/token", null, checkoutArgs);

                        var tokenReply = JsonConvert.DeserializeObject<JObject>(ASCIIEncoding.ASCII.GetString(result));

                        User.Instance.GoogleAuthCode = authCode;
                        // If the reply has no such key, the indexer yields null and ToString
                        // throws, and that exception surfaces from the awaited task.
                        User.Instance.GoogleAccessToken = tokenReply["access_token"].ToString();
                        User.Instance.GoogleRefreshToken = tokenReply["refresh_token"].ToString();
                        User.Instance.GoogleIdToken = tokenReply["id_token"].ToString();

                        if (User.Instance.GoogleIdToken.Length > 0)
                        {
                            // Waits synchronously on the async validation; this runs on the worker
                            // thread, not the UI thread.
                            GoogleJsonWebSignature.Payload payload = this.ParsePayloadAsync(User.Instance.GoogleIdToken).Result;
                            if (payload != null)
                            {
                                this.UserName = payload.Name;
                                this.Email = payload.Email;
                                this.GoogleUserId = payload.Subject;
                            }
                        }
                    });

                    // The service login receives the refresh token, profile values and ID token; a
                    // null reply shows a message and closes the window with a false result.
                    JObject json = await WebServiceAPI.TeamsServiceAPI.LoginWithGoogle(User.Instance.GoogleRefreshToken, this.UserName, this.Email, this.GoogleUserId, User.Instance.GoogleIdToken);
                    if (json == null)
                    {
                        App.ShowMessage("Failed to login. Please try again.", true);
                        this.DialogResult = false;
                        this.Close();
                        return;
                    }
                    else if(json["status"].ToString() == "error" && json["multiFactorForced"] == null)
                    {
                        // Setting token is no longer valid. Fetch again.
                        await RefreshToken();
                        // On an error reply without a multiFactorForced flag, the Google tokens
                        // are refreshed and the login is retried once, this time passing the
                        // stored authorization code in place of the refresh token.
                        json = await WebServiceAPI.TeamsServiceAPI.LoginWithGoogle(User.Instance.GoogleAuthCode, this.UserName, this.Email, this.GoogleUserId, User.Instance.GoogleIdToken);
                    }

                    if (json != null)
                    {
                        // google_code is copied only when present, while oauth_upgrade defaults to
                        // "0" when absent; that value selects one of the three branches below.
                        if (json["google_code"] != null)
                            User.Instance.googleCode = json["google_code"].ToString();
                        User.Instance.oauthCode = (json["oauth_upgrade"] != null) ? json["oauth_upgrade"].ToString() : "0";

                        bool isMultiFactorForced = false;
                        if (json["multiFactorForced"] != null)
                        {
                            // TryParse leaves the flag false for any text other than true or
                            // false, ignoring case.
                            Boolean.TryParse(json["multiFactorForced"].ToString(), out isMultiFactorForced);
                        }

                        // Continue logging in if Google is strictly used for login
                        if (User.Instance.oauthCode == "1")
                        {
                            // ParseLoginResponse reports its outcome by changing the reply's Code
                            // and Message, which the checks below read.
                            var reply = new ErrorObj { Code = ErrorObj.ErrorCode.Success, Message = "" };
                            await User.Instance.ParseLoginResponse(reply, json);

                            if (reply.Code == ErrorObj.ErrorCode.Success)
                            {
                                // Makes the new window the application's main window before this
                                // dialog closes with a true result.
                                var window = new MainWindow();
                                Application.Current.MainWindow = window;
                                window.Show();

                                this.DialogResult = true;
                                this.Close();
                            }
                            else if (reply.Code == ErrorObj.ErrorCode.Failure && User.Instance.IsMultiFactorForced)
                            {
                                // A false or cancelled verification leaves DialogResult unset, and
                                // the Close at the end then ends the window.
                                var verification = new MultiFactorCodeWindow();
                                if (verification.ShowDialog().Value == true)
                                {
                                    this.DialogResult = true;
                                    this.Close();
                                }
                            }
                            else
                            {
                                App.ShowMessage(reply.Message, true);
                            }
                        }
                        // Force the user to setup and verify the login through MFA before continuing if user is using Google Login but forces MFA
                        else if (User.Instance.oauthCode == "0" && isMultiFactorForced)
                        {
                            // Unlike the branch above, the multi-factor dialog is shown here
                            // whatever ParseLoginResponse leaves in the reply.
                            var reply = new ErrorObj { Code = ErrorObj.ErrorCode.Success, Message = "" };
                            await User.Instance.ParseLoginResponse(reply, json);
                            var verification = new MultiFactorCodeWindow();
                            if (verification.ShowDialog().Value == true)
                            {
                                this.DialogResult = true;
                                this.Close();
                            }
                        }
                        // Normally continue as a success result
                        else
                        {
                            this.DialogResult = true;
                            this.Close();
                        }
                    }

                    // Runs on every path that did not return early, so the window also closes
                    // after a cancelled verification or a null reply from the retry.
                    HideIndicator();
                    this.Close();
                }
            }
        }

        // Important!!! Validate user 
        public async Task<GoogleJsonWebSignature.Payload> ParsePayloadAsync(string idToken)
        {
            // Validates the ID token's signature and standard claims through the Google library;
            // an invalid token makes the call throw rather than return null.
            var payload = await GoogleJsonWebSignature
                .ValidateAsync(idToken);

            return payload;
        }

        private Task RefreshToken()
        {
            // Exchanges the stored refresh token for a new access token and ID token on a worker
            // thread. The refresh token itself is kept, and a reply that lacks either key throws
            // from ToString.
            return Task.Factory.StartNew(() =>
            {
                using (var client = new WebClient())
                {
                    string postData = "refresh_token=" + User.Instance.GoogleRefreshToken + "&client_id=" + Constants.GoogleClientID +
                    "&client_secret=" + Constants.GoogleSecretKey + "&redirect_uri=" + Constants.GoogleRedirectURI + "&grant_type=refresh_token";

                    client.Headers.Add(HttpRequestHeader.ContentType, "application/x-www-form-urlencoded");
                    client.Headers.Add(HttpRequestHeader.AcceptCharset, "UTF-8");

                    var checkoutArgs = ASCIIEncoding.ASCII.GetBytes(postData);
                    var result = client.UploadData("https://www.googleapis.com/oauth2/v3/token", null, checkoutArgs);

                    var tokenReply = JsonConvert.DeserializeObject<JObject>(ASCIIEncoding.ASCII.GetString(result));
                    User.Instance.GoogleAccessToken = tokenReply["access_token"].ToString();
                    User.Instance.GoogleIdToken = tokenReply["id_token"].ToString();
                }
            });
        }
    }

    /// <summary>
    /// A file logger normally reached through Instance; because the constructor is public, other
    /// instances can exist, and each one locks only on itself.
    /// </summary>
    public class Log
    {
        public static readonly Log Instance = new Log();

        public bool LogToFile = true;

        string filename = "teamsapp.log";

        public Log()
        {

        }
        /// <summary>
        /// Appends the line, with its time, to teamsapp.log in the app data folder while LogToFile is on.
        /// </summary>
        public void WriteLine(string message)
        {
            if (!LogToFile)
                return;
            // The lock serialises appends from threads that share this instance. The file path is
            // the app data path joined directly with the file name, and each line starts with the
            // time in the "u" sortable format.
            lock (this)
            {
                System.IO.File.AppendAllText(Utils.GetAppDataPath() + filename, DateTime.Now.ToString("u") + " " + message + Environment.NewLine);
            }
        }
    }
}
