/*
 * Runs the offline cache end to end against a throwaway home folder. The static constructor moves
 * HOME and XDG_CONFIG_HOME once, and the instance constructor then turns the offline setting on,
 * clears the cache and opens it before every test. Tests store rows directly through
 * OfflineDatabase.Instance with StoredRecord, then read them back through OfflineDataManager. Its
 * list replies hold a "records" object keyed by group letter, which Ids flattens into sorted ids.
 * The settings, database, manager and User.Instance are shared statics, so each test relies on the
 * constructor to reset them.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SyvaRa.Database;
using SyvaRa.DataObjects;
using Xunit;

namespace SyvaRa.Tests
{
    public class OfflineCacheTests
    {
        /// <summary>
        /// A static constructor runs once, before the first instance is built, so these variables
        /// are in place before any test constructor touches the cache.
        /// </summary>
        static OfflineCacheTests()
        {
            // The cache lives under the application data folder: point it at a fresh temp folder.
            string home = Path.Combine(Path.GetTempPath(), "syvara-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            // SetEnvironmentVariable changes only this process, so the real home folder is left
            // alone.
            Environment.SetEnvironmentVariable("HOME", home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
        }

        /// <summary>
        /// xUnit builds a new instance for each test, so this runs before every test. The setting
        /// must be forced back to true here because one test switches it off and settings are
        /// shared.
        /// </summary>
        public OfflineCacheTests()
        {
            Properties.Settings.Default.IsOfflineEnabled = true;
            OfflineDataManager.ClearData();
            OfflineDatabase.Instance.Open();
        }

        /// <summary>
        /// Builds a stored row with is_favorite 0 and a teams array of team_id objects. For
        /// example, StoredRecord(1, "Ops wiki", 10) gives teams [{team_id:10}], and passing no
        /// teams gives an empty array.
        /// </summary>
        private static JObject StoredRecord(int id, string description, params int[] teams)
        {
            return new JObject(
                new JProperty("id", id),
                new JProperty("description", description),
                new JProperty("is_favorite", 0),
                new JProperty("teams", new JArray(teams.Select(t => new JObject(new JProperty("team_id", t))))));
        }

        private static int[] Ids(JObject reply)
        {
            // Flattens every letter group's array into one list of ids and sorts it, so the checks
            // don't depend on grouping or row order.
            return ((JObject)reply["records"]).Properties().SelectMany(p => p.Value).Select(r => (int)r["id"]).OrderBy(id => id).ToArray();
        }

        [Fact]
        public async Task CacheGivesRecordsBackGroupedByFirstLetterWithHashForTheRest()
        {
            OfflineDatabase.Instance.AddRecord(StoredRecord(1, "zeta"));
            OfflineDatabase.Instance.AddRecord(StoredRecord(2, "9 lives"));
            OfflineDatabase.Instance.AddRecord(StoredRecord(3, "alpha"));
            OfflineDatabase.Instance.AddRecord(StoredRecord(4, "Apple"));

            JObject records = (JObject)(await OfflineDataManager.GetAllRecords())["records"];

            // The array compare checks order as well: "9 lives" starts with a digit and lands
            // under "#", which comes first. "alpha" and "Apple" share "A" whatever their case.
            Assert.Equal(new[] { "#", "A", "Z" }, records.Properties().Select(p => p.Name).ToArray());
            Assert.Equal(new[] { 3, 4 }, records["A"].Select(r => (int)r["id"]).OrderBy(id => id).ToArray());
            Assert.Equal("9 lives", (string)records["#"].Single()["description"]);
        }

        [Fact]
        public async Task TeamsFavoritesAndChangesShowInTheLists()
        {
            OfflineDatabase.Instance.AddRecord(StoredRecord(1, "Ops wiki", 10));
            OfflineDatabase.Instance.AddRecord(StoredRecord(2, "Dev server", 20));
            OfflineDatabase.Instance.AddRecord(StoredRecord(3, "Personal"));

            // The expected split: team 10 holds only record 1, "shared" means any team (1 and 2),
            // and "user" means no team at all (3).
            Assert.Equal(new[] { 1 }, Ids(await OfflineDataManager.GetTeamRecords(10)));
            Assert.Equal(new[] { 1, 2 }, Ids(await OfflineDataManager.GetAllSharedRecords()));
            Assert.Equal(new[] { 3 }, Ids(await OfflineDataManager.GetAllUserRecords()));

            OfflineDataManager.UpdateRecord_Favorite(3, true);
            Assert.Equal(new[] { 3 }, Ids(await OfflineDataManager.GetAllFavoriteRecords()));

            // The update replaces the whole body. The new description moves record 3 to group "P",
            // and its is_favorite 0 drops it from the favorites again.
            OfflineDataManager.UpdateRecord(3, new JObject(new JProperty("id", 3), new JProperty("description", "Private"), new JProperty("is_favorite", 0)));
            OfflineDataManager.DeleteRecord(2);
            JObject all = (JObject)(await OfflineDataManager.GetAllRecords())["records"];
            Assert.Equal("Private", (string)all["P"].Single()["description"]);
            // Deleting the only "D" record removes the group key entirely rather than leaving an
            // empty array.
            Assert.Null(all["D"]);
            Assert.Empty(Ids(await OfflineDataManager.GetAllFavoriteRecords()));

            OfflineDataManager.ClearData();
            Assert.Empty(Ids(await OfflineDataManager.GetAllRecords()));
        }

        [Fact]
        public void LocalChangesAreNotMirroredWhileTheCacheIsOff()
        {
            OfflineDatabase.Instance.AddRecord(StoredRecord(1, "Kept"));
            Properties.Settings.Default.IsOfflineEnabled = false;

            // With the setting off, the delete through the manager is expected to leave the stored
            // row, which is read back directly from the database.
            OfflineDataManager.DeleteRecord(1);

            Assert.Single(OfflineDatabase.Instance.GetRecordsAll());
        }

        [Fact]
        public void OneRecordComesWithTheOrganizationsMembersAndTeams()
        {
            OfflineDatabase.Instance.AddRecord(StoredRecord(5, "Shared"));
            OfflineDatabase.Instance.SaveOrgDetails(new JObject(
                new JProperty("members", new JArray(new JObject(new JProperty("id", 1), new JProperty("name", "Ann")))),
                new JProperty("teams", new JArray(new JObject(new JProperty("id", 10), new JProperty("name", "Ops"))))).ToString());

            // The reply is expected to join the record with the saved organization members and
            // teams.
            JObject reply = OfflineDataManager.GetRecord(5, true);

            Assert.Equal("success", (string)reply["status"]);
            Assert.Equal("Shared", (string)reply["record"]["description"]);
            Assert.Equal("Ann", (string)reply["members"].Single()["name"]);
            Assert.Equal("Ops", (string)reply["teams"].Single()["name"]);
            Assert.False((bool)reply["hasPermission"]);
        }

        [Fact]
        public void StoredTextIsNotPlainAndLoginDataReadsBackOnlyUnderTheSameEmail()
        {
            OfflineDatabase.Instance.AddRecord(StoredRecord(1, "Secret garden"));
            // Here GetRecordsAll yields the stored text, which must not contain the description as
            // written.
            Assert.DoesNotContain("Secret garden", OfflineDatabase.Instance.GetRecordsAll().Single());

            // The test expects login data to be tied to User.Instance.email: it reads back under
            // the same email and throws a CryptographicException after the email changes.
            User.Instance.email = "ann@example.org";
            OfflineDatabase.Instance.SaveLoginData("{\"user\":{\"id\":1}}");
            Assert.Equal("{\"user\":{\"id\":1}}", OfflineDataManager.GetLoginData());

            User.Instance.email = "bob@example.org";
            Assert.ThrowsAny<CryptographicException>(() => OfflineDataManager.GetLoginData());
        }
    }
}
