// Stand-in for Google.Apis.Analytics.v3 (not served by any registry here). The service is a real
// Google.Apis BaseClientService whose HTTP handler answers every request locally: nothing is sent.
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Http;
using Google.Apis.Services;

namespace Google.Apis.Analytics.v3
{
    public class AnalyticsService : BaseClientService
    {
        public AnalyticsService(Initializer initializer) : base(WithoutNetwork(initializer))
        {
        }

        public override string Name { get { return "analytics"; } }
        public override string BaseUri { get { return "https://www.googleapis.com/analytics/v3/"; } }
        public override string BasePath { get { return "analytics/v3/"; } }
        public override IList<string> Features { get { return new string[0]; } }

        private static Initializer WithoutNetwork(Initializer initializer)
        {
            initializer.HttpClientFactory = new LocalHttpClientFactory();
            return initializer;
        }

        private class LocalHttpClientFactory : HttpClientFactory
        {
            protected override HttpMessageHandler CreateHandler(CreateHttpClientArgs args)
            {
                return new NoContentHandler();
            }
        }

        private class NoContentHandler : HttpMessageHandler
        {
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NoContent) { RequestMessage = request });
            }
        }
    }
}

namespace Google.Apis.Analytics.v3.Data
{
    /// <summary>The library's data namespace; SyvaRa imports it and uses none of its types.</summary>
    public class GaData
    {
    }
}
