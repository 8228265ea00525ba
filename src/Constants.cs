/*
 * Holds application-wide constants: limits, credential file name, analytics hit and event names,
 * and the web service addresses. The service host is read once, when the type initializes, from
 * the saved hostname setting, falling back to a default when that setting is empty. A singleton
 * instance copies that host, and its URL properties build the base and versioned API URLs from it
 * each time they are read.
 */
using SyvaRa.Properties;

namespace SyvaRa
{
    public class Constants
    {
        public static readonly string PasswordMaskStr = "****";
        public static readonly int MaxAttachments = 3;
        public static readonly string HOCKEYAPP_SECRET = "YOUR_HOCKEYAPP_APP_ID";

        public static readonly string CredentialFile = "Credentials";

        /// <summary>
        /// This is a mutable instance field, so assigning a new host changes every URL property
        /// below on its next read.
        /// </summary>
        internal string URI_HOST = URI_HOST_SYVARA;
        internal string URI_BASE { get { return "https://" + URI_HOST; } }
        internal string API_BASE { get { return URI_BASE + "/api/v1/"; } }
        internal string API_BASE2 { get { return URI_BASE + "/api/v2/"; } }
        internal string API_BASE3 { get { return URI_BASE + "/api/v3/"; } }

        internal static Constants Instance { get { return _Instance; } }
        internal static string DEFAULT_URI_HOST_SYVARA = "app.vaultservice.example";
        internal static string URI_HOST_SYVARAV2 = "beta.vaultservice.example";
        /// <summary>
        /// Evaluated once when the type initializes, so later changes to the hostname setting are
        /// not picked up here.
        /// </summary>
        internal static string URI_HOST_SYVARA = !string.IsNullOrEmpty(Settings.Default.Hostname) ? Settings.Default.Hostname : DEFAULT_URI_HOST_SYVARA;
        /// <summary>
        /// This must stay after URI_HOST_SYVARA. Static initializers run in textual order, and
        /// the instance copies that host when it is constructed.
        /// </summary>
        private static Constants _Instance = new Constants();

        public static readonly string GoogleSecretKey = "YOUR_GOOGLE_CLIENT_SECRET";
        public static readonly string GoogleClientID = "YOUR_GOOGLE_CLIENT_ID";
        public static readonly string GoogleRedirectURI = "urn:ietf:wg:oauth:2.0:oob";
        public static readonly string GoogleTrackingID = "YOUR_GOOGLE_TRACKING_ID";
        /// <summary>
        /// The hit types and event category and action names that follow are plain strings used to
        /// label analytics hits.
        /// </summary>
        public static readonly string HitType_ScreenView = "screenview";
        public static readonly string HitType_Event = "event";
        public static readonly string EventCategory_Record = "record";
        public static readonly string EventCategory_Team = "team";
        public static readonly string EventCategory_Member = "member";
        public static readonly string EventAction_Viewed = "viewed";
        public static readonly string EventAction_Added = "added";
        public static readonly string EventAction_Edited = "edited";
        public static readonly string EventAction_Deleted = "deleted";
        public static readonly string EventAction_Commented = "commented";
    }
}
