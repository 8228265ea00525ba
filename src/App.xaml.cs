/*
 * Runs the WPF application as a single instance and sets up process-wide services around it.
 * App_Startup configures crash reporting, connection limits, TLS 1.2, a persisted client GUID and
 * the analytics service. OnStartup then tracks connectivity and loads two pinned client
 * certificates from encrypted embedded resources, which ValidateServerCertificate uses to decide
 * which TLS connections to the service's base URI are accepted. Update starts WinSparkle update
 * checks, whose shutdown callback closes the app on the dispatcher. Analytics hits are built as
 * Measurement Protocol query strings by the GAPostData classes and posted through GAService's
 * HttpClient, so they depend on App_Startup having created that service.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using Google.Apis.Analytics.v3;
using Google.Apis.Analytics.v3.Data;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using HockeyApp;
using Microsoft.Shell;
using WinSparkleDotNet;
using System.Reflection;
using System.Net;
using System.Net.Security;
using System.Net.Http;
using System.Threading.Tasks;
using System.Net.NetworkInformation;
using MahApps.Metro.Controls;
using Microsoft.Win32;

namespace SyvaRa
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application, ISingleInstanceApp
    {
        // Must be static to keep garbage collector from freeing them
        public static WinSparkle sparkle = new WinSparkle();
        /// <summary>
        /// Created only when not self-hosted; GAPostData.SendAsync dereferences it, and both Send
        /// methods check the same IsSelfHosted condition before sending.
        /// </summary>
        private static AnalyticsService GAService = null;
        private static Google.Apis.Services.BaseClientService.Initializer initializer = new Google.Apis.Services.BaseClientService.Initializer();

        /// <summary>
        /// Shared with both decrypt calls in OnStartup; it must match the IV the embedded resources
        /// were encrypted with.
        /// </summary>
        public byte[] iv = new byte[] { 1, 3, 5, 7, 17, 19, 23, 25, 35, 49, 55, 65, 71, 83, 89, 97 };

        /// <summary>
        /// Set in OnStartup and compared in ValidateServerCertificate; if decryption fails they
        /// stay null, the hash comparison throws inside its try, and the connection is refused.
        /// </summary>
        private X509Certificate2 clientCert;
        private X509Certificate2 clientCertNew;

        /// <summary>
        /// Held in fields so the same delegate instances stay referenced while registered with
        /// TWinSparkle; InitWinsparkle creates each one only once.
        /// </summary>
        private TWinSparkle.WinSparkleCanShutdownCheckCallback m_winsparkleShutdownCheckCb;
        private TWinSparkle.WinSparkleRequestShutdownCallback m_winsparkleShutdownRequestCb;

        /// <summary>
        /// False until the first probe in OnStartup finishes; later written by background probes
        /// and by the availability event.
        /// </summary>
        public bool IsInternetConnected;
        public bool IsDownloadingOfflineData = false;

        #region Public Methods

        /// <summary>
        /// Called when a second launch is attempted; the arguments are ignored, and the existing
        /// window is restored from minimized and brought forward.
        /// </summary>
        public bool SignalExternalCommandLineArgs(IList<string> args)
        {
            // Handle command line arguments of second instance

            // Bring window to foreground
            if (MainWindow.WindowState == System.Windows.WindowState.Minimized)
            {
                MainWindow.WindowState = System.Windows.WindowState.Normal;
            }

            MainWindow.Activate();

            return true;
        }

        [STAThread]
        public static void Main()
        {
            // Only the first process keyed by Unique gets past this; a later launch signals the
            // running one instead and exits.
            if (SingleInstance<App>.InitializeAsFirstInstance(Unique))
            {
                App application = new App();
                application.InitializeComponent();
                // Run blocks until the application shuts down, so Cleanup runs only after exit.
                application.Run();

                // Allow single instance code to perform cleanup operations
                SingleInstance<App>.Cleanup();
            }
        }

        #endregion

        #region Private Methods

        #region Event Handlers

        /// <summary>
        /// Identifies the single-instance channel; processes using different values do not detect
        /// each other.
        /// </summary>
        private const string Unique = "com.windowsapp.syvara";


        private void Application_Exit(object sender, ExitEventArgs e)
        {
            TWinSparkle.Cleanup();
        }

        /// <summary>
        /// Lowers the default animation frame rate to 10 frames per second for every Timeline, then
        /// does the remaining one-time setup.
        /// </summary>
        private void App_Startup(object sender, StartupEventArgs e)
        {
            // Lower the default animation frame rate
            Timeline.DesiredFrameRateProperty.OverrideMetadata(
                typeof(Timeline),
                new FrameworkPropertyMetadata { DefaultValue = 10 }
            );

            // Crash Reporting via HockeyApp
            HockeyClient.Current.Configure(Constants.HOCKEYAPP_SECRET);

            // Sends UI-thread exceptions to ShowUnhandledException, which marks them handled and
            // lets the user decide whether to continue.
            Current.DispatcherUnhandledException += AppDispatcherUnhandledException;

            System.Net.ServicePointManager.DefaultConnectionLimit = 1000;

            // Assignment replaces the protocol set, so ServicePointManager connections use TLS 1.2
            // only.
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            try
            {
                // Creates the client GUID once, when the stored value is empty; GAPostData reads
                // it as the cid, so it must exist before any hit is built. Errors are swallowed
                // and leave the setting unchanged.
                if (SyvaRa.Properties.Settings.Default["GUID"] != null && SyvaRa.Properties.Settings.Default["GUID"].ToString().Length == 0)
                {
                    SyvaRa.Properties.Settings.Default["GUID"] = Guid.NewGuid().ToString();
                    SyvaRa.Properties.Settings.Default.Save();
                }
            }
            catch (Exception e1)
            {
            }

            if (!Utils.IsSelfHosted())
            {
                initializer.ApiKey = Constants.GoogleSecretKey;
                initializer.ApplicationName = "vendor.example";
                GAService = new AnalyticsService(initializer);
            }
        }

        protected async override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            NetworkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;
            NetworkChange.NetworkAvailabilityChanged += NetworkChangeHandler;
            // Registered before the first probe, so the probe checks the service's certificate as every later call does.
            System.Net.ServicePointManager.ServerCertificateValidationCallback += ValidateServerCertificate;
            // The probe runs on a thread-pool task and is awaited, so key setup and certificate
            // loading happen after it.
            await Task.Factory.StartNew(() => { IsInternetConnected = Utils.IsInternetConnected(); });

            // The key is computed by this loop rather than stored; it must yield the same bytes
            // that encrypted both resources.
            byte[] key = new byte[20];
            for(int i = 0; i < 10; i++)
            {                
                for (int j = 0; j < (i * 16); j++)
                {
                    // Byte compound addition wraps around on overflow instead of throwing.
                    key[i] += (byte)(j);
                }
                             
            }

            try
            {
                
                // The embedded resource holds encrypted certificate data; it is decrypted with key
                // and iv and loaded as an X509Certificate2.
                byte[] resData = GetResource("SyvaRa.Resources.syvara.wav");

                clientCert = new X509Certificate2(Utils.decrypt(resData, key, iv));

                byte[] resDataNew = GetResource("SyvaRa.Resources.syvara_2019.wav");

                // If the first resource fails, neither certificate is set; if only this one fails,
                // clientCertNew alone stays null.
                clientCertNew = new X509Certificate2(Utils.decrypt(resDataNew, key, iv));
            }
            catch (Exception)
            {
                
            }

            // Enable telemetry reporting
            await HockeyClient.Current.SendCrashesAsync(true);

        }

        #region WPF Metro handlers

        #region Public Methods

        /// <summary>
        /// Wraps InitWinsparkle so any update-setup error is ignored.
        /// </summary>
        public void Update()
        {
            try
            {
                InitWinsparkle();
            }
            catch (Exception e)
            {
                // ignored
            }
        }

        /// <summary>
        /// Callbacks, appcast URL and app details are all set before Init, and CheckUpdateWithUI
        /// runs last to show the update UI.
        /// </summary>
        public void InitWinsparkle()
        {
            if (m_winsparkleShutdownCheckCb == null)
            {
                m_winsparkleShutdownCheckCb = WinSparkleCheckIfShutdownOkay;
            }
            if (m_winsparkleShutdownRequestCb == null)
            {
                m_winsparkleShutdownRequestCb = WinSparkleRequestsShutdown;
            }

            try
            {
                TWinSparkle.SetCanShutdownCallback(m_winsparkleShutdownCheckCb);
                TWinSparkle.SetShutdownRequestCallback(m_winsparkleShutdownRequestCb);
                TWinSparkle.SetAppcastUrl("https://www.vendor.example/update.xml");
                
                var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                var ver = version.Major + "." + version.Minor + "." + version.Build + "." + version.Revision;

                TWinSparkle.SetAppDetails("EvveRia, Inc", "SyvaRa", ver);

                TWinSparkle.Init();
                TWinSparkle.CheckUpdateWithUI();
            }
            catch (Exception e)
            {
                // ignored
            }

        }

        #endregion

        private int WinSparkleCheckIfShutdownOkay()
        {
            // Returning 1 tells the updater that shutdown is always allowed.
            return 1;
        }

        private void WinSparkleRequestsShutdown()
        {
            try
            {
                // Shutdown runs through the dispatcher so it executes on the UI thread, whichever
                // thread the callback arrives on.
                Dispatcher.Invoke(() => { Current.Shutdown(); });
            }
            catch (Exception e)
            {
                // ignored
            }
        }

        #endregion

        public static string LoadString(string resId)
        {
            // FindResource throws if the key is missing, and the cast throws if the resource is
            // not a string.
            return (string)Current.FindResource(resId);
        }

        public static void ShowMessage(string messageRes, bool isRawMessage = false)
        {
            var message = messageRes;
            if (!isRawMessage)
                message = LoadString(messageRes);
            var messageWindow = new MessageWindow(message);
            // The dialog is owned by the first open MetroWindow; First throws if none is open.
            // ShowDialog blocks until the dialog is closed.
            var currentWindow = Current.Windows.OfType<MetroWindow>().First();
            messageWindow.Owner = currentWindow;
            messageWindow.ShowDialog();
        }

        internal static void ShowToast(string messageRes, bool isRawMessage = false)
        {
            var message = messageRes;
            if (!isRawMessage)
                message = LoadString(messageRes);
            // Shows a modal message box despite the method's name.
            MessageBox.Show(message);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);
            // Unsubscribes from the static network events that OnStartup subscribed to.
            NetworkChange.NetworkAddressChanged -= NetworkChange_NetworkAddressChanged;
            NetworkChange.NetworkAvailabilityChanged -= NetworkChangeHandler;
        }

        

        /// <summary>
        /// Wraps the static availability handler, which writes IsInternetConnected through
        /// Application.Current.
        /// </summary>
        private NetworkAvailabilityChangedEventHandler NetworkChangeHandler = new NetworkAvailabilityChangedEventHandler(NetworkChange_NetworkAvailabilityChanged);

        private void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
        {
            // Not awaited; the flag updates whenever the probe finishes.
            Task.Factory.StartNew(() => { IsInternetConnected = Utils.IsInternetConnected(); });
        }

        #region CrashHandling

        private void AppDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            ShowUnhandledException(e);
        }

        private void ShowUnhandledException(System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // Marking the exception handled keeps the dispatcher running; closing is then up to
            // the user.
            e.Handled = true;

            // The inner exception's message is appended on a new line when present; a null inner
            // exception adds nothing.
            var message = string.Format("An application error occurred.\n" +
                "Please check whether your data is correct and repeat the action. If this error occurs again " +
                "there seems to be a more serious malfunction in the application, and you better close it.\n\n" +
                "Error: {0}\n\n" +
                "Do you want to continue?\n" +
                "(if you click Yes you will continue with your work, if you click No the application will close)",
                e.Exception.Message + (e.Exception.InnerException != null ? "\n" +
                e.Exception.InnerException.Message : null));

            // Choosing No shuts the application down; Yes continues.
            if (MessageBox.Show(message, "Application Error", MessageBoxButton.YesNo, MessageBoxImage.Error) == MessageBoxResult.No)
            {
                Current.Shutdown();
            }
        }

        #endregion

        #endregion

        // Method with the same signature as the NetworkAvailabilityChangedEventHandler delegate.
        // An event handler can be registered for the NetworkAvailabilityChanged event that calls this method.
        public static void NetworkChange_NetworkAvailabilityChanged(
         object sender, NetworkAvailabilityEventArgs e)
        {
            ((App)Current).IsInternetConnected = e.IsAvailable;
        }

        #region Resources
        /// <summary>
        /// Self-hosted builds use standard validation only. Otherwise, any single certificate error
        /// rejects the connection, while no error or combined errors fall through to the default
        /// branch.
        /// </summary>
        public bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if(Utils.IsSelfHosted())
            {
                return sslPolicyErrors == SslPolicyErrors.None;
            }

            switch (sslPolicyErrors) {
                case SslPolicyErrors.RemoteCertificateNotAvailable:
                    return false;
                case SslPolicyErrors.RemoteCertificateNameMismatch:
                    return false;
                case SslPolicyErrors.RemoteCertificateChainErrors:
                    return false;
                // This combined-flag label shares the default branch.
                case SslPolicyErrors.RemoteCertificateNotAvailable | SslPolicyErrors.RemoteCertificateNameMismatch:
                default:
                    // Hosts outside the service base URI are accepted only with no errors; for
                    // example, another host reporting None returns true.
                    if (!((HttpWebRequest)sender).RequestUri.OriginalString.Contains(Constants.Instance.URI_BASE))
                    {
                        return sslPolicyErrors == SslPolicyErrors.None;
                    }
                    try
                    {
                        // Service hosts are accepted only when the server certificate's hash
                        // equals a pinned certificate, checked newer first, even when
                        // sslPolicyErrors is None. A null certificate or a null pinned certificate
                        // throws and is refused.
                        if (certificate.GetCertHash().SequenceEqual(clientCertNew.GetCertHash()))
                        {
                            return true;
                        }
                        else if (certificate.GetCertHash().SequenceEqual(clientCert.GetCertHash()))
                        {
                            return true;
                        }
                    }
                    catch (Exception e)
                    {
                        return false;
                    }
                    return false;
            }
        }

        
        public byte[] GetResource(string ResourceName)
        {
            // GetManifestResourceStream returns null for an unknown name, so the Length access
            // would throw; OnStartup catches that.
            Stream stream = Assembly.GetEntryAssembly().GetManifestResourceStream(ResourceName);

            byte[] res = new byte[stream.Length];

            // Reads the whole resource with a single Read call sized to the stream length.
            stream.Read(res, 0, (int)stream.Length);
         
            return res;
        }
        #endregion

        #region Analytics
        /// <summary>
        /// The post is started but not awaited, so its failures are not observed here.
        /// </summary>
        public static async void SendAnalyticsScreenView(string screenName)
        {
            if (!Utils.IsSelfHosted())
            {
                GAPostDataScreenView postData = new GAPostDataScreenView();
                // UrlPathEncode escapes spaces as %20 but leaves characters such as & unescaped.
                postData.ScreenName = System.Web.HttpUtility.UrlPathEncode(screenName);
                postData.SendAsync();
            }
        }

        public static async void SendAnalyticsEvent(string eventCategory, string eventAction)
        {
            if (!Utils.IsSelfHosted())
            {
                GAPostDataEvent postData = new GAPostDataEvent();
                postData.Category = System.Web.HttpUtility.UrlPathEncode(eventCategory);
                postData.Action = System.Web.HttpUtility.UrlPathEncode(eventAction);
                postData.SendAsync();
            }
        }


        /// <summary>
        /// Builds the parameters shared by every analytics hit; subclasses append the hit type and
        /// their own fields in ToString.
        /// </summary>
        public class GAPostData
        {
            private string ProtocolVersion = "1";
            private string TrackingId = Constants.GoogleTrackingID;
            /// <summary>
            /// Read when the object is constructed; a null setting makes ToString throw there.
            /// </summary>
            private string ClientID = SyvaRa.Properties.Settings.Default["GUID"].ToString();
            private string AppName = "SyvaRa-Windows";
            private string AppVersion = "";
            private string ScreenResolution = "";
            private string UserLanguage = System.Globalization.CultureInfo.CurrentCulture.ToString();

            public GAPostData()
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                AppVersion = version.Major + "." + version.Minor + "." + version.Build + "." + version.Revision;
                // Primary screen size truncated to integers, for example "1920x1080".
                ScreenResolution = (int)SystemParameters.PrimaryScreenWidth + "x" + (int)SystemParameters.PrimaryScreenHeight;
            }

            public override string ToString()
            {
                return "v=" + ProtocolVersion + "&ds=app&tid=" + TrackingId + "&cid=" + ClientID + "&an=" + AppName + "&av=" + AppVersion + "&sr=" + ScreenResolution;
            }

            public async Task SendAsync()
            {
                HttpContent httpContent = new StringContent(this.ToString());
                // Posts the query string as the request body; this requires GAService to have been
                // created in App_Startup.
                await GAService.HttpClient.PostAsync("https://www.google-analytics.com/collect", httpContent);

            }

        }

        public class GAPostDataScreenView : GAPostData
        {
            private string HitType = Constants.HitType_ScreenView;

            public String ScreenName { get; set; }

            public override string ToString()
            {
                // Adds the screen-view hit type and the already encoded screen name.
                return base.ToString() + "&t=" + HitType + "&cd=" + ScreenName;
            }

        }

        public class GAPostDataEvent : GAPostData
        {
            private string HitType = Constants.HitType_Event;
            
            public String Category { get; set; }
            public String Action { get; set; }

            public override string ToString()
            {
                // Adds the event hit type with the already encoded category and action.
                return base.ToString() + "&t=" + HitType + "&ec=" + Category + "&ea=" + Action;
            }

        }
        #endregion

        /// <summary>
        /// Assumes the main window is the application's MainWindow type; the cast throws otherwise.
        /// </summary>
        internal void ShowGlobalProgress()
        {
            ((MainWindow)MainWindow).ShowGlobalProgress(true);
        }

        internal void HideGlobalProgress()
        {
            ((MainWindow)MainWindow).ShowGlobalProgress(false);
        }
        #endregion
    }
}
