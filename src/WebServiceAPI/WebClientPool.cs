using System.Collections.Generic;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace SyvaRa.WebServiceAPI
{
    [ComVisible(true)]
    public class WebClientPool
    {   
        private List<WebClient> WebClientItems = new List<WebClient>();

        /// <summary>
        /// The pool may hold more clients than this. Clients are only dropped when a used one is
        /// returned while the count is above it.
        /// </summary>
        private int PoolThreshold = 10;

        /// <summary>
        /// Synchronized makes concurrent callers take turns, so two callers cannot both get the
        /// same idle client. ReturnToPool is not synchronized.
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
                    return clientItem;
                }
            }
            Log.Instance.WriteLine("new webclient");
            var client = new WebClient();

            client.UseDefaultCredentials = true;
            client.Proxy = WebRequest.GetSystemWebProxy();

            WebClientItems.Add(client);
            return client;
        }

        public void ReturnToPool(WebClient item)
        {
            // The pool only shrinks when more than this many clients exist; returned clients at or
            // below the threshold stay for reuse.
            if (WebClientItems.Count > PoolThreshold)
            {
                WebClientItems.Remove(item);
            }
        }
    }
}
