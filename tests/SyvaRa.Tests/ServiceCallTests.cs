/*
 * Tests NetworkCall's session cookie handling against a local HTTP server, and WebClientPool's
 * checkout. Serve picks a free port and starts an HttpListener there. A background task answers
 * incoming requests in order, one scripted reply each, and Answer writes the success body plus an
 * optional Set-Cookie header. NetworkCall keeps token, cookie and DeviceID in statics, which the
 * test sets before calling.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using SyvaRa.WebServiceAPI;
using Xunit;

namespace SyvaRa.Tests
{
    public class ServiceCallTests
    {
        /// <summary>
        /// Answers the next requests on a free local port, one reply each, and gives the address.
        /// </summary>
        private static string Serve(params Action<HttpListenerResponse>[] replies)
        {
            // Port 0 makes the system pick a free port. The probe is stopped so that HttpListener
            // can bind that port next.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string address = "http://localhost:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(address);
            listener.Start();
            Task.Run(async () =>
            {
                foreach (var reply in replies)
                {
                    HttpListenerContext context = await listener.GetContextAsync();
                    reply(context.Response);
                    // Closing the response ends that request so the client's call returns; after
                    // the last scripted reply the loop stops answering.
                    context.Response.Close();
                }
            });
            return address;
        }

        private static void Answer(HttpListenerResponse response, string setCookie)
        {
            if (setCookie != null)
                response.Headers.Add("Set-Cookie", setCookie);
            byte[] body = Encoding.UTF8.GetBytes("{\"status\":\"success\"}");
            response.OutputStream.Write(body, 0, body.Length);
        }

        [Fact]
        public async Task RepliesWithoutTheSessionCookieKeepTheOneHeld()
        {
            NetworkCall.token = "token";
            NetworkCall.cookie = "pwdman_session=held";
            NetworkCall.DeviceID = "device";
            // The three replies, in order, carry no cookie, an unrelated cookie, and a new session
            // cookie.
            string address = Serve(r => Answer(r, null), r => Answer(r, "theme=dark; path=/"), r => Answer(r, "pwdman_session=new; path=/"));

            Assert.Equal("{\"status\":\"success\"}", await NetworkCall.Instance.PostRequest(address + "api/v1/login", "{}"));
            Assert.Equal("{\"status\":\"success\"}", await NetworkCall.Instance.GetRequest(address + "api/v1/teams"));
            // Neither the reply without a cookie nor the one with an unrelated cookie replaces the
            // held session cookie.
            Assert.Equal("pwdman_session=held", NetworkCall.cookie);
            await NetworkCall.Instance.GetRequest(address + "api/v1/teams");
            // The whole new header value, path included, replaces the held cookie.
            Assert.Equal("pwdman_session=new; path=/", NetworkCall.cookie);
        }

        [Fact]
        public void PoolHandsAClientToOneCallerUntilItIsReturned()
        {
            var pool = new WebClientPool();
            WebClient first = pool.GetIdleWebClientObject();

            // While the first client is checked out, the pool hands out a different one. Once it
            // is returned, that same instance comes back.
            Assert.NotSame(first, pool.GetIdleWebClientObject());
            pool.ReturnToPool(first);
            Assert.Same(first, pool.GetIdleWebClientObject());
        }
    }
}
