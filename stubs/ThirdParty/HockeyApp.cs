// Stand-in for the HockeyApp crash-reporting SDK (not served by any registry here).
// It keeps the calls SyvaRa makes and sends nothing anywhere.
using System.Threading.Tasks;

namespace HockeyApp
{
    public class HockeyClient
    {
        public static readonly HockeyClient Current = new HockeyClient();

        public string AppId { get; private set; }

        public void Configure(string appId)
        {
            AppId = appId;
        }

        /// <summary>No crash is ever uploaded: there is no report service to send it to.</summary>
        public Task<bool> SendCrashesAsync(bool sendAutomatically)
        {
            return Task.FromResult(false);
        }
    }
}
