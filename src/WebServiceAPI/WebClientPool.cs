using System.Collections.Generic;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace SyvaRa.WebServiceAPI
{
    [ComVisible(true)]
    public class WebClientPool
    {   
        /// <summary>
        /// The idle clients. A client is taken out of the list while it is handed out, so no two
        /// callers get the same one, and comes back when it is returned.
        /// </summary>
        private List<WebClient> WebClientItems = new List<WebClient>();

        /// <summary>
        /// Returned clients are kept for reuse while fewer than this many are idle; the rest are
        /// dropped.
        /// </summary>
        private int PoolThreshold = 10;

        /// <summary>
        /// Synchronized, like ReturnToPool, so concurrent callers take turns on the list.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public WebClient GetIdleWebClientObject()
        {
            foreach (var clientItem in WebClientItems)
            {
                if (!clientItem.IsBusy)
                {
                    Log.Instance.WriteLine("reused webclient");
                    // Headers are cleared only for reused clients, so a new client starts with no
                    // headers left from earlier requests.
                    clientItem.Headers.Clear();
                    WebClientItems.Remove(clientItem);
                    return clientItem;
                }
            }
            Log.Instance.WriteLine("new webclient");
            var client = new WebClient();

            client.UseDefaultCredentials = true;
            client.Proxy = WebRequest.GetSystemWebProxy();

            return client;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void ReturnToPool(WebClient item)
        {
            if (WebClientItems.Count < PoolThreshold)
            {
                WebClientItems.Add(item);
            }
        }
    }
}
