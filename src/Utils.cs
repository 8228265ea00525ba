/*
 * Static helpers shared by the app: email validation, host checks, encryption, password hashing
 * and generation, connectivity probing, and the app's temp and application-data folders. Several
 * helpers read shared singletons (User.Instance, Constants.Instance, Settings.Default, the current
 * App), so their results depend on the logged-in user and the current settings. The DPAPI helpers
 * need User.Instance.email to be set first, since it serves as their entropy. Offline caching runs
 * through OfflineDataManager and OfflineDatabase, with progress shown on the App while a download
 * runs.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using System.IO;
using System.Management;
using SyvaRa.Database;
using SyvaRa.DataObjects;
using SyvaRa.Properties;
using System.Web;
using System.Windows;
using System.Globalization;
using System.Text.RegularExpressions;

namespace SyvaRa
{
    static class Utils
    {
        /// <summary>
        /// Set by DomainMapper during IsValidEmail's replace step and read straight after it; both
        /// reach this one static field.
        /// </summary>
        private static bool invalid = false;

        /// <summary>
        /// Validates in two passes. First the domain after "@" is converted to its ASCII form; a
        /// failed conversion sets the invalid flag and ends with false. Then the whole address is
        /// matched case-insensitively against the pattern. Null or empty input, or either regex
        /// running past its timeout (200 ms, then 250 ms), also gives false.
        /// </summary>
        public static bool IsValidEmail(string strIn)
        {
            // Reset on every call, so a failure from an earlier call cannot carry over.
            invalid = false;
            if (String.IsNullOrEmpty(strIn))
                return false;

            try
            {
                // Use IdnMapping class to convert Unicode domain names.
                strIn = System.Text.RegularExpressions.Regex.Replace(strIn, @"(@)(.+)$", DomainMapper,
                                      System.Text.RegularExpressions.RegexOptions.None, TimeSpan.FromMilliseconds(200));

                if (invalid)
                    return false;

                // Return true if strIn is in valid e-mail format.
                return System.Text.RegularExpressions.Regex.IsMatch(strIn,
                       @"^(?("")("".+?(?<!\\)""@)|(([0-9a-z]((\.(?!\.))|[-!#\$%&'\*\+/=\?\^`\{\}\|~\w])*)(?<=[0-9a-z])@))(?(\[)(\[(\d{1,3}\.){3}\d{1,3}\])|(([0-9a-z][-\w]*[0-9a-z]*\.)+[a-z0-9][\-a-z0-9]{0,22}[a-z0-9]))$",
                       System.Text.RegularExpressions.RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(250));
            }
            catch (RegexMatchTimeoutException)
            {
                return false;
            }
        }

        /// <summary>
        /// Called for the single match of "(@)(.+)$": group 1 is the "@" and group 2 is everything
        /// after it. A Unicode domain comes back in its "xn--" ASCII form, and a domain IdnMapping
        /// rejects is left unchanged while the flag is set.
        /// </summary>
        private static string DomainMapper(System.Text.RegularExpressions.Match match)
        {
            // IdnMapping class with default property values.
            IdnMapping idn = new IdnMapping();

            string domainName = match.Groups[2].Value;
            try
            {
                domainName = idn.GetAscii(domainName);
            }
            catch (ArgumentException)
            {
                invalid = true;
            }
            return match.Groups[1].Value + domainName;
        }

        /// <summary>
        /// True only when a host is configured and it is neither of the two built-in hosts, with or
        /// without a trailing slash; an empty URI_HOST counts as not self-hosted.
        /// </summary>
        public static bool IsSelfHosted()
        {
            if (Constants.Instance.URI_HOST.Length > 0 &&
                !Constants.Instance.URI_HOST.Equals(Constants.URI_HOST_SYVARAV2) &&
                !Constants.Instance.URI_HOST.Equals(Constants.URI_HOST_SYVARAV2 + "/") &&
                !Constants.Instance.URI_HOST.Equals(Constants.DEFAULT_URI_HOST_SYVARA) &&
                !Constants.Instance.URI_HOST.Equals(Constants.DEFAULT_URI_HOST_SYVARA + "/"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The key is hashed with SHA-256 first, so any key length becomes a 32-byte AES key; the
        /// IV must suit AES's 16-byte block. Disposing the CryptoStream writes the final padded
        /// block, which is why ToArray is read after it closes; MemoryStream.ToArray still works on
        /// a closed stream.
        /// </summary>
        public static byte[] encrypt(byte[] plain, byte[] Key, byte[] IV)
        {
            byte[] encrypted;
            // Create a new MemoryStream.
            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (AesCryptoServiceProvider cryptoProvider = new AesCryptoServiceProvider())
                {
                    SHA256Managed sha = new SHA256Managed();
                    byte[] hashed = sha.ComputeHash(Key);

                    using (var cryptoStream = new CryptoStream(memoryStream, cryptoProvider.CreateEncryptor(hashed, IV), CryptoStreamMode.Write))
                    {
                        cryptoStream.Write(plain, 0, plain.Length);
                    }
                    encrypted = memoryStream.ToArray();
                }
            }
            return encrypted;
        }

        /// <summary>
        /// Applies the same SHA-256 key derivation as encrypt, so the same Key and IV must be
        /// passed. The plaintext is read through a StreamReader as text and re-encoded as UTF-8
        /// bytes.
        /// </summary>
        public static byte[] decrypt(byte[] encrypted, byte[] Key, byte[] IV)
        {
            byte[] data;

            // Create a new MemoryStream using the passed 
            // array of encrypted data.
            using (MemoryStream memoryStream = new MemoryStream(encrypted))
            {
                using (AesCryptoServiceProvider cryptoProvider = new AesCryptoServiceProvider())
                {
                    SHA256Managed sha = new SHA256Managed();
                    byte[] hashed = sha.ComputeHash(Key);

                    // Create a CryptoStream using the MemoryStream 
                    // and the passed key and initialization vector (IV).
                    using (var cryptoStream = new CryptoStream(memoryStream, cryptoProvider.CreateDecryptor(hashed, IV), CryptoStreamMode.Read))
                    {
                        using (var reader = new StreamReader(cryptoStream))
                        {
                            string str = reader.ReadToEnd();
                            data = Encoding.UTF8.GetBytes(str);
                        }
                    }
                }
            }
            return data;
        }
        /// <summary>
        /// Protects the UTF-16 bytes of the text for the current Windows user, with the user's
        /// email as extra entropy. The result can only be unprotected by the same Windows user
        /// while the same email is set. Null or empty input returns null.
        /// </summary>
        public static string EncryptDPAPI(string text)
        {
            if (String.IsNullOrEmpty(text))
                return null;

            if (User.Instance.email.Length == 0)
            {
                throw new Exception("User.Instance.email not set DPAPI operation");
            }

            byte[] entropy = Encoding.UTF8.GetBytes(User.Instance.email);
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.Unicode.GetBytes(text), entropy, DataProtectionScope.CurrentUser));
        }

        /// <summary>
        /// Reverse of EncryptDPAPI; null or empty input returns an empty string rather than null.
        /// </summary>
        public static string DecryptDPAPI(string text)
        {
            if (String.IsNullOrEmpty(text))
                return "";

            if (User.Instance.email.Length == 0)
            {
                throw new Exception("User.Instance.email not set DPAPI operation");
            }

            byte[] entropy = Encoding.UTF8.GetBytes(User.Instance.email);
            byte[] unprotectedData = ProtectedData.Unprotect(Convert.FromBase64String(text), entropy, DataProtectionScope.CurrentUser);
            return Encoding.Unicode.GetString(unprotectedData);
        }
        // Return up to two initials of userID for display
        public static string GetInitials(string inputenteredDescription)
        {
            // The argument must not be null, since Trim is called on it directly.
            string input = inputenteredDescription.Trim();
            string display = "";
            if (!String.IsNullOrEmpty(input.Trim()))
            {
                // Example: "anna  lee" splits into "anna" and "lee" and gives "AL"; a single word
                // "bo" gives "BO"; "x" gives "X".
                string[] values = input.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (values.Length >= 2)
                    display = values[0][0].ToString() + values[1][0].ToString();
                else
                    if (input.Length >= 2)
                        display = input[0].ToString() + input[1].ToString();
                    else
                        display = input[0].ToString();
                return display.ToUpper();
            }
            return display;
        }
        /// <summary>
        /// Returns the processorID of the first processor instance WMI reports, or an empty string
        /// when none is found.
        /// </summary>
        internal static string GetUniqueId()
        {
            string strCPUID = string.Empty;
            using (ManagementClass mc = new ManagementClass("win32_processor"))
            using (ManagementObjectCollection moc = mc.GetInstances())
            foreach (ManagementObject mo in moc)
            using (mo)
            {
                if (strCPUID == "")
                {
                    strCPUID = mo.Properties["processorID"].Value.ToString();
                    break;
                }
            }
            return strCPUID;
        }

        /// <summary>
        /// MD5 of the UTF-8 password, then SHA-256 of that 16-byte digest, returned as Base64; the
        /// same password always yields the same string.
        /// </summary>
        public static string GetPasswordHash(string password)
        {
            var sha256 = new SHA256Managed();
            var md5 = new MD5Cng();
            byte[] hash1 = md5.ComputeHash(Encoding.UTF8.GetBytes(password));

            //hash the input and return in base64 encoded string
            return Convert.ToBase64String(sha256.ComputeHash(hash1));
        }

        /// <summary>
        /// async void, so callers cannot await it. It returns at once while the App reports a
        /// download already in progress, and otherwise keeps the global progress indicator shown
        /// until the download finishes.
        /// </summary>
        internal async static void CacheData()
        {
            if (((App)Application.Current).IsDownloadingOfflineData)
            {
               return;
            }

            ((App)Application.Current).ShowGlobalProgress();

            //Download offline data to database
            await OfflineDataManager.DownloadData();

            ((App)Application.Current).HideGlobalProgress();

        }

        internal static void ClearCache()
        {
            OfflineDataManager.ClearData();
        }

        /// <summary>
        /// Blanks the stored password, email and host name and persists the change.
        /// </summary>
        internal static void clearSettingsProperties()
        {
            //Clear property values for email and password in app settings
            Settings.Default.Password = "";
            Settings.Default.Email = "";
            Settings.Default.Hostname = "";
            Settings.Default.Save();

        }

        /// <summary>
        /// Tries a well-known public site first and falls back to the service's URI_BASE; true if
        /// either download succeeds. Every exception, including failing to get a client from the
        /// pool, ends as false.
        /// </summary>
        internal static bool IsInternetConnected()
        {
            try
            {
                var webClient = new WebServiceAPI.WebClientPool().GetIdleWebClientObject();
                try
                {
                    webClient.DownloadString("http://www.google.com");
                    return true;
                }
                catch (Exception)
                {
                    try
                    {
                        webClient.DownloadString(Constants.Instance.URI_BASE);
                        return true;
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// True when the service cannot be reached and the offline copy is to be used instead.
        /// </summary>
        internal static bool IsOfflineMode()
        {
            // Reads the App's IsInternetConnected value rather than running the network probe
            // above.
            return Settings.Default.IsOfflineEnabled && !((App)Application.Current).IsInternetConnected;
        }

        /// <summary>
        /// Path.GetTempPath ends with a separator, so the folder name is appended directly. The
        /// folder is created on every call where it is missing.
        /// </summary>
        internal static string GetTempPath()
        {
            string path = Path.GetTempPath();
            string dir = path + "SyvaRa"+ "\\";
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            return dir;
        }

        /// <summary>
        /// GetFolderPath returns no trailing separator, so one is added before the folder name.
        /// </summary>
        internal static string GetAppDataPath()
        {
            string path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string dir = path + "\\SyvaRa" + "\\";
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            return dir;
        }

        /// <summary>
        /// Only a missing directory is caught and logged; other IO errors propagate to the caller.
        /// </summary>
        internal static void DeleteTemp()
        {
            //Delete the application temp directory and its contents
            string dir = GetTempPath();
            try
            {
                Directory.Delete(dir, true);
            }
            catch (System.IO.DirectoryNotFoundException e)
            {
                Log.Instance.WriteLine("DeleteTemp() - " + e.Message + " " + dir);
            }
        }

        internal static void DeleteAppData()
        {
            //Delete the application data directory and its contents
            String dir = GetAppDataPath();
            try
            {
                Directory.Delete(dir, true);
            }
            catch (System.IO.DirectoryNotFoundException e)
            {
                Log.Instance.WriteLine("DeleteAppData() - " + e.Message + " " + dir);
            }
        }

        /// <summary>
        /// The database is closed first so its file is released before it is deleted.
        /// </summary>
        internal static void DeleteCache()
        {
            //Clear Cache and Delete Cache file associated with user
            OfflineDatabase.Instance.Close();
            File.Delete(OfflineDatabase.dbPathName);
        }

        internal static string GetAppversion()
        {
            System.Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            return version.Major + "." + version.Minor;
        }

        /// <summary>
        /// Each character uses 8 random bytes read as a UInt64 and reduced modulo the alphabet
        /// size. Example with letters only: 52 characters, so rnd % 52 selects the index. The
        /// length limit keeps length * 8 within int range, and a length of 0 gives an empty string.
        /// </summary>
        public static string GeneratePassword(int length, bool bNeedNumbers, bool bNeedSymbols)
        {
            var allowedCharacters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
            var numericCharacters = "0123456789";
            var specialCharacters = @"!""#$%&‘()*+,-./:;<=>?@[\]^{|}~";

            if (bNeedNumbers)
                allowedCharacters += numericCharacters;

            if (bNeedSymbols)
                allowedCharacters += specialCharacters;

            if (length < 0)
            {
                throw new ArgumentException("length must not be negative", "length");
            }
            if (length > int.MaxValue / 8)
            {
                throw new ArgumentException("length is too big", "length");
            }
            var characterArray = allowedCharacters.ToCharArray();
            var bytes = new byte[length * 8];
            var rngProvider = new System.Security.Cryptography.RNGCryptoServiceProvider();
            rngProvider.GetBytes(bytes);
            var result = new char[length];
            for (var i = 0; i < length; i++)
            {
                var rnd = BitConverter.ToUInt64(bytes, i * 8);
                result[i] = characterArray[rnd % (uint)characterArray.Length];
            }

            return new string(result);
        }


        public static string GetCorrectURL(string inputURL)
        {
            if(inputURL.Contains("https://") || inputURL.Contains("http://"))
                return inputURL;
            else
            {
                return "http://" + inputURL;
            }
        }

    }
}
