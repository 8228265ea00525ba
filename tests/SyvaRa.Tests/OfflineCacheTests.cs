using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SyvaRa.Database;
using Xunit;

namespace SyvaRa.Tests
{
    public class OfflineCacheTests
    {
        static OfflineCacheTests()
        {
            // The cache lives under the application data folder: point it at a fresh temp folder.
            string home = Path.Combine(Path.GetTempPath(), "syvara-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("HOME", home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
        }

        private static JObject StoredRecord(int id, string description)
        {
            return new JObject(
                new JProperty("id", id),
                new JProperty("description", description),
                new JProperty("is_favorite", 0),
                new JProperty("teams", new JArray()));
        }

        [Fact]
        public async Task CacheKeepsARecordAndGivesItBack()
        {
            OfflineDataManager.ClearData();
            OfflineDatabase.Instance.Open();
            OfflineDatabase.Instance.AddRecord(StoredRecord(7, "Bank login"));

            JObject records = (JObject)(await OfflineDataManager.GetAllRecords())["records"];

            var record = (JObject)((JArray)records["B"]).Single();
            Assert.Equal(7, (int)record["id"]);
            Assert.Equal("Bank login", (string)record["description"]);
        }
    }
}
