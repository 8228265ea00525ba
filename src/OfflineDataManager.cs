/*
 * Keeps a local offline copy of the user's and organization's records and serves reads from it as
 * JSON objects with a records key. DownloadData fetches both record sets, then in one transaction
 * wipes the local store and refills it with those records plus the organization, team, login and
 * template JSON held by the current user. The read methods query the database on a background task
 * and pass record lists through GetGroupedRecords, which buckets them by the first letter of each
 * description. Update and delete methods write to the store only while offline mode is enabled.
 */
using System;
using System.Windows;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using SyvaRa.Database;
using SyvaRa.DataObjects;
using SyvaRa.WebServiceAPI;

namespace SyvaRa
{
    internal static class OfflineDataManager
    {
        /// <summary>
        /// The downloading flag is set first and cleared on both normal exit paths: the early
        /// return when offline mode was turned off, and the end of the background task whether or
        /// not both replies succeeded.
        /// </summary>
        internal async static Task DownloadData()
        {
            ((App)(Application.Current)).IsDownloadingOfflineData = true;
            SyvaRa.Properties.Settings.Default["OfflineData"] = Utils.GetPasswordHash(User.Instance.Password);
            SyvaRa.Properties.Settings.Default.Save();
            JObject JResultUser = null;
            JObject JResultOrg = null;
            JResultUser = await TeamsServiceAPI.GetAllUserRecords();
            JResultOrg = await TeamsServiceAPI.GetAllOrgRecords();
            // Checked only after both requests finish, so if offline mode is switched off while
            // they run, the flag is cleared, the cache is deleted and nothing is written to the
            // database.
            if (SyvaRa.Properties.Settings.Default.IsOfflineEnabled == false)
            {
                ((App)(Application.Current)).IsDownloadingOfflineData = false;
                Utils.DeleteCache();
                return ;
            }

            await Task.Factory.StartNew(() =>
            {
                // Both replies must report status success; if either is missing or failed, the
                // existing offline data is left as it was and only the flag is cleared.
                if (
                    JResultUser != null && JResultUser["status"] != null && JResultUser["status"].ToString() == "success"
                    &&
                    JResultOrg != null && JResultOrg["status"] != null && JResultOrg["status"].ToString() == "success"
                    )
                {
                    // The old rows are deleted and the new ones inserted within one transaction,
                    // so the store is replaced instead of merged with earlier downloads.
                    OfflineDatabase.Instance.Open();
                    OfflineDatabase.Instance.BeginTransaction();
                    OfflineDatabase.Instance.DeleteAllData();

                    JObject JRecords = null;
                    if (JResultUser["records"].HasValues)
                    {
                        JRecords = JObject.Parse(JResultUser["records"].ToString());
                        // The records value is an object whose properties each hold an array of
                        // record objects; the key names are copied to a list before iterating, and
                        // every record in every group is added whatever its key.
                        foreach (var key in JRecords.Properties().Select(p => p.Name).ToList())
                        {
                            foreach (JObject JRecord in JRecords[key] as JArray)
                            {
                                OfflineDatabase.Instance.AddRecord(JRecord);
                            }
                        }
                    }

                    // Org records go through the same loop after the user records, into the same
                    // store.
                    if (JResultOrg["records"].HasValues)
                    {
                        JRecords = JObject.Parse(JResultOrg["records"].ToString());
                        foreach (var key in JRecords.Properties().Select(p => p.Name).ToList())
                        {
                            foreach (JObject JRecord in JRecords[key] as JArray)
                            {
                                OfflineDatabase.Instance.AddRecord(JRecord);
                            }
                        }
                    }

                    // These four saves read from User.Instance, so the organization, teams, login
                    // and template JSON must already be loaded before DownloadData runs.
                    OfflineDatabase.Instance.SaveOrgDetails(SyvaRa.DataObjects.User.Instance.Organization.JsonObject.ToString());
                    OfflineDatabase.Instance.SaveOrgTeams(User.Instance.MyTeamsJson.ToString());
                    OfflineDatabase.Instance.SaveLoginData(User.Instance.LoginJSON.ToString());
                    OfflineDatabase.Instance.SaveTemplates(User.Instance.TemplatesJson.ToString());
                    OfflineDatabase.Instance.EndTransaction();
                    OfflineDatabase.Instance.Close();
                }
                ((App)(Application.Current)).IsDownloadingOfflineData = false;
            });
        }

        /// <summary>
        /// Same open, transaction and delete sequence as a download but without refilling, which
        /// leaves the store empty.
        /// </summary>
        internal static void ClearData()
        {
            OfflineDatabase.Instance.Open();
            OfflineDatabase.Instance.BeginTransaction();
            OfflineDatabase.Instance.DeleteAllData();
            OfflineDatabase.Instance.EndTransaction();
            OfflineDatabase.Instance.Close();
        }

        internal static string GetLoginData()
        {
            return OfflineDatabase.Instance.GetLoginData();
        }

        internal static string GetOrganizationDetails()
        {
            return OfflineDatabase.Instance.GetOrgDetails();
        }

        /// <summary>
        /// Returns every stored record grouped by letter under records; unlike the grouped readers
        /// below, it also adds a status of success.
        /// </summary>
        internal async static Task<JObject> GetAllRecords()
        {
            JObject Json = await Task<JObject>.Factory.StartNew(() =>
            {
                OfflineDatabase.Instance.Open();
                JObject JResult = new JObject();
                JObject obj = GetGroupedRecords(OfflineDatabase.Instance.GetRecordsAll());
                // JSONParser.Parse reads "status" first, as in the online reply.
                JResult.Add("status", "success");
                JResult.Add("records",obj);
                return JResult;
            });
            return Json;
        }

        internal async static Task<JObject> GetAllUserRecords()
        {
            JObject Json = await Task<JObject>.Factory.StartNew(() =>
            {
                OfflineDatabase.Instance.Open();
                JObject JResult = new JObject();
                JObject obj = GetGroupedRecords(OfflineDatabase.Instance.GetAllUserRecords());
                JResult.Add("records", obj);
                return JResult;
            });
            return Json;
        }

        internal async static Task<JObject> GetAllSharedRecords()
        {
            JObject Json = await Task<JObject>.Factory.StartNew(() =>
            {
                OfflineDatabase.Instance.Open();
                JObject JResult = new JObject();
                JObject obj = GetGroupedRecords(OfflineDatabase.Instance.GetAllSharedRecords());
                JResult.Add("records", obj);
                return JResult;
            });
            return Json;
        }

        internal async static Task<JObject> GetAllFavoriteRecords()
        {
            JObject Json = await Task<JObject>.Factory.StartNew(() =>
            {
                OfflineDatabase.Instance.Open();
                JObject JResult = new JObject();
                JObject obj = GetGroupedRecords(OfflineDatabase.Instance.GetAllFavoriteRecords());
                JResult.Add("records", obj);
                return JResult;
            });
            return Json;
        }

        /// <summary>
        /// teamId goes straight to the database query; the result has the same letter-grouped
        /// records shape as the other readers.
        /// </summary>
        internal async static Task<JObject> GetTeamRecords(int teamId)
        {
            JObject Json = await Task<JObject>.Factory.StartNew(() =>
            {
                OfflineDatabase.Instance.Open();
                JObject JResult = new JObject();
                JObject obj = GetGroupedRecords(OfflineDatabase.Instance.GetAllRecordsInTeam(teamId));
                JResult.Add("records", obj);
                return JResult;
            });
            return Json;
        }

        /// <summary>
        /// The stored templates string, as saved by DownloadData, is parsed back into a JObject, so
        /// it has to hold a JSON object.
        /// </summary>
        internal async static Task<JObject> GetAllTemplates()
        {
            JObject JResult = await Task<JObject>.Factory.StartNew(() =>
            {
                OfflineDatabase.Instance.Open();
                return JObject.Parse(OfflineDatabase.Instance.GetAllTemplates());
            });
            return JResult;
        }

        /// <summary>
        /// Decrypts each stored record, buckets it by the upper-cased first character of its
        /// description and returns an object keyed "#" and then "A" to "Z", leaving out letters
        /// with no records. alphabets and alphaArrays are parallel lists in first-seen order; the
        /// final loop puts them in alphabetical order. Example: descriptions banana, apple, 9
        /// lives, Avocado give alphabets [B, A] and the result {"#":[9 lives], "A":[apple,
        /// Avocado], "B":[banana]}, with input order kept inside each bucket.
        /// </summary>
        private static JObject GetGroupedRecords(List<string> Records)
        {
            JObject JResult = new JObject();
            List<char> alphabets = new List<char>();
            JArray unsortedArr = new JArray();
            List<JArray> alphaArrays = new List<JArray>();

            foreach (string record in Records)
            {
                JObject JRecord = JObject.Parse(Cryptor.Instance.DecryptText(record, ""));
                string desc = JRecord["description"].ToString();

                char alpha = char.ToUpper(desc[0]); // get A-Z
                bool added = false;
                // Anything outside ASCII A to Z after upper-casing, such as digits, punctuation or
                // an accented letter like é (upper-cased to É), goes to the "#" bucket.
                if (alpha < 'A' || alpha > 'Z')
                {
                    unsortedArr.Add(JRecord); // Non-alpha chars
                    continue;
                }

                // Linear search through the letters seen so far, which can hold at most 26
                // entries.
                for (int i = 0; i < alphabets.Count; i++)
                {
                    if (Convert.ToChar(alphabets[i]) == alpha)
                    {
                        alphaArrays[i].Add(JRecord);
                        added = true;
                        break;
                    }
                }

                if (added == false)
                {
                    alphabets.Add(alpha);
                    JArray arr = new JArray();
                    arr.Add(JRecord);
                    alphaArrays.Add(arr);
                }
            }

            // "#" is added first so it comes before the letter keys in the object's property
            // order.
            if (unsortedArr.Count > 0)
                JResult.Add("#", unsortedArr);

            for (int alpha = 65; alpha <= 90; alpha++) // ASCII table, A-Z is 65 to 90
            {
                for (int i = 0; i < alphaArrays.Count; i++)
                {
                    // The char in alphabets is compared with the int loop variable by its
                    // character code, so 'A' matches 65.
                    if (alphabets[i] == alpha)
                    {
                        JResult.Add(alphabets[i].ToString(), alphaArrays[i]);
                        break;
                    }
                }
            }

            return JResult;
        }

        internal static string GetTeams()
        {
            return OfflineDatabase.Instance.GetOrgTeams();
        }

        /// <summary>
        /// Builds a reply shaped like a single-record response: the record parsed from its stored
        /// string, the members and teams arrays taken from the stored organization details, and
        /// hasPermission always false.
        /// </summary>
        internal static JObject GetRecord(int recordId, bool isOrgRecord)
        {
            string strRecord = null;
            strRecord = OfflineDatabase.Instance.GetRecordWithId(recordId);
            JObject JTeam = JObject.Parse(OfflineDatabase.Instance.GetOrgDetails());

            JObject JResult = new JObject();
            JObject JRecord = JObject.Parse(strRecord);
            JArray JOrgMembers = JTeam["members"] as JArray;
            JArray JTeams = JTeam["teams"] as JArray;

            JResult.Add("status", "success");
            JResult.Add("record", JRecord);
            JResult.Add("members", JOrgMembers);
            JResult.Add("teams", JTeams); 
            JResult.Add("hasPermission", false); 
            return JResult;
        }

        /// <summary>
        /// This method and the two below change the local store only while offline mode is enabled,
        /// so edits made with it off never reach the database.
        /// </summary>
        internal static void UpdateRecord(int recordId, JObject JRecord)
        {
            if (SyvaRa.Properties.Settings.Default.IsOfflineEnabled)
                OfflineDatabase.Instance.UpdateRecord(recordId, JRecord);
        }

        internal static void UpdateRecord_Favorite(int recordId, bool IsFavorite)
        {
            if (SyvaRa.Properties.Settings.Default.IsOfflineEnabled)
                OfflineDatabase.Instance.UpdateRecord_favorite(recordId, IsFavorite);
        }

        internal static void DeleteRecord(int recordId)
        {
            if (SyvaRa.Properties.Settings.Default.IsOfflineEnabled)
                OfflineDatabase.Instance.DeleteRecord(recordId);
        }

        /// <summary>
        /// Stores the current user's teams JSON from User.Instance as the saved org teams.
        /// </summary>
        internal static void UpdateTeams(JObject jObject)
        {
            OfflineDatabase.Instance.SaveOrgTeams(SyvaRa.DataObjects.User.Instance.MyTeamsJson.ToString());
        }
    }
}
