// Stand-in for WinSparkleDotNet, the update checker (not served by any registry here).
// It keeps the settings it is given and never looks for an update.
using System;

namespace WinSparkleDotNet
{
    public class WinSparkle
    {
    }

    public static class TWinSparkle
    {
        public delegate int WinSparkleCanShutdownCheckCallback();
        public delegate void WinSparkleRequestShutdownCallback();

        private static WinSparkleCanShutdownCheckCallback canShutdown;
        private static WinSparkleRequestShutdownCallback requestShutdown;
        private static string appcastUrl;

        public static void SetCanShutdownCallback(WinSparkleCanShutdownCheckCallback callback)
        {
            canShutdown = callback;
        }

        public static void SetShutdownRequestCallback(WinSparkleRequestShutdownCallback callback)
        {
            requestShutdown = callback;
        }

        public static void SetAppcastUrl(string url)
        {
            appcastUrl = url;
        }

        public static void SetAppDetails(string companyName, string appName, string appVersion)
        {
        }

        public static void Init()
        {
        }

        /// <summary>There is no update feed to read, so this says so instead of checking.</summary>
        public static void CheckUpdateWithUI()
        {
            System.Windows.MessageBox.Show("No update service is available in this build.");
        }

        public static void Cleanup()
        {
            canShutdown = null;
            requestShutdown = null;
        }
    }
}
