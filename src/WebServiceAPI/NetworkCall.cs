/*
 * Sends requests to the web API with pooled WebClient objects, sharing one session token and one
 * session cookie across all calls through static fields. Each request method first calls
 * GetCSRFToken when no token is stored, and sends nothing if the token is still empty afterwards.
 * Otherwise it takes a client from WebClientPool, adds the token, cookie and user-agent headers,
 * sends, stores any new session cookie with KeepSessionCookie, and returns the client to the pool.
 * A WebException is turned by HandleWebException into a code that decides whether the request is
 * sent again. The text methods return the reply body, or "" when no reply could be had.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace SyvaRa.WebServiceAPI
{
    class Result
    {
        int statusCodeInt;
        string statusCodeStr;
        string message;
    }
    //NetworkCall is the library to call web api with .NET WebClient
    class NetworkCall
    {
        /// <summary>
        /// Shared by every request and sent as the Cookie header. It holds the session cookie from
        /// the latest reply, starting at its name. GetCSRFToken resets it to empty before fetching
        /// a fresh token.
        /// </summary>
        static internal string cookie = "";
        /// <summary>
        /// Sent in the "token" header. Empty means no token is held yet, which makes each request
        /// method call GetCSRFToken first.
        /// </summary>
        static internal string token = "";
        /// <summary>
        /// Sent as the multipart Content-Type boundary. The MultipartFormDataContent passed to
        /// PostRequestMultipart must be built with this same boundary for the server to split its
        /// parts.
        /// </summary>
        static internal string Boundary = "----WebKitFormBoundary7MA4YWxkTrZu0gW";

        /// <summary>
        /// Belongs to this object, so all requests made through Instance share it. A client taken
        /// for one call is not handed to another until it is returned.
        /// </summary>
        private WebClientPool WebClientPool = new WebClientPool();
        /// <summary>
        /// Awaited by HandleWebException on a 401 reply; its result decides whether the request is
        /// sent again.
        /// </summary>
        internal IUnauthorizedCallback UnauthorizedCallback;
        /// <summary>
        /// Filled by Utils.GetUniqueId on the first PostRequest and kept for the rest of the
        /// process.
        /// </summary>
        internal static string DeviceID = null;

        /// <summary>
        /// Shared instance. The static token and cookie are the same for any instance, but the pool
        /// and UnauthorizedCallback belong to each object.
        /// </summary>
        static internal NetworkCall Instance = new NetworkCall();

        /// <summary>
        /// A request that keeps failing in a way that is repeated is sent at most this many times.
        /// </summary>
        private const int MaxAttempts = 3;

        
        /// <summary>
        /// Static backing field for UserAgent, so the string is built at most once per process.
        /// </summary>
        static private string user_agent = null;
               
        /// <summary>
        /// Built once and cached for the life of the process, e.g. "SyvaRa/&lt;version&gt;; &lt;OS
        /// version&gt;; .Net 4.0".
        /// </summary>
        private string UserAgent
        {
            get
            {
                if (user_agent == null)
                {
                    String ApplicationVersion = Utils.GetAppversion();

                    // Environment.Version is the runtime version, and only its major and minor
                    // parts are used, e.g. 4.0 for a 4.0.30319 runtime.
                    user_agent = "SyvaRa/" + ApplicationVersion + "; " + Environment.OSVersion.ToString() + "; .Net " + Environment.Version.Major + "." + Environment.Version.Minor;
                }

                return user_agent;
            }
        }

        /// <summary>
        /// Fetches a fresh session token. It returns true whenever the reply body is non-empty,
        /// even when status_code is not 200 and token stays empty, so callers check token rather
        /// than this result.
        /// </summary>
        static internal async Task<bool> GetCSRFToken()
        {
            // Both are cleared first, so a failed fetch leaves no stale token, and the new session
            // does not send the old cookie.
            cookie = "";
            token = "";

            // A plain WebClient outside the pool, so no headers from earlier requests go with this
            // call.
            using (WebClient client = new WebClient())
            {
                try
                {
                    byte[] Response = await client.DownloadDataTaskAsync(Constants.Instance.API_BASE + "session/token");

                    if (Response.Length > 0)
                    {
                        JObject jResult = JObject.Parse(Encoding.UTF8.GetString(Response));

                        // Only a status_code of 200 stores session_token. For example,
                        // {"result":{"status_code":200},"session_token":"abc"} sets token to
                        // "abc".
                        if (Convert.ToInt16(jResult["result"]["status_code"]) == 200)
                        {
                            token = jResult["session_token"].ToString();
                        }

                        // The cookie from this reply is kept even when no token was stored.
                        KeepSessionCookie(client);

                        return true;
                    }

                    return false;
                }
                catch (WebException webException)
                {
                    Log.Instance.WriteLine("GetCSRFToken() - " + webException.Message);

                    // A certificate trust failure is shown on the UI thread with the inner
                    // exception's message; other web errors are only logged.
                    if (webException.Status == WebExceptionStatus.TrustFailure)
                    {
                        Application.Current.Dispatcher.Invoke(() => 
                        {
                            App.ShowMessage(webException.Message + "\n" + webException.InnerException.Message, true);
                        });
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Every successful response that sets the session cookie overwrites the stored one, so the
        /// session cookie from the latest reply is sent on the next request. The Set-Cookie value is
        /// kept from the session cookie name onward, so any cookies sent ahead of it in the same
        /// header are dropped; a reply that does not set it leaves the stored one.
        /// </summary>
        private static void KeepSessionCookie(WebClient client)
        {
            // ResponseHeaders holds the headers of the last reply and is null when none has been
            // received.
            if (client.ResponseHeaders != null)
            {
                String sCookie = client.ResponseHeaders.Get("Set-Cookie");

                if (sCookie != null && sCookie.Contains("pwdman_session"))
                    cookie = sCookie.Substring(sCookie.IndexOf("pwdman_session"));
            }
        }

        async internal Task<String> PostRequest(string uri, string postData)
        {
            // The token is fetched lazily. If the fetch fails, token stays empty and the method
            // returns "" without sending.
            if (string.IsNullOrEmpty(token))
                await GetCSRFToken();

            if (!string.IsNullOrEmpty(token))
            {
                bool bExceptionOccurred = false;
                // Counts failed sends. With repeated timeouts it becomes 1, then 2, then 3, which
                // equals MaxAttempts, so the loop stops after the third send.
                int attempts = 0;

                do
                {
                    WebExceptionStatus StatusCode = WebExceptionStatus.Success;
                    string StatusMessage = null;
                    WebResponse Response = null;

                    try
                    {
                        // Reset at the start of each pass so the loop condition reflects only this
                        // attempt.
                        bExceptionOccurred = false;

                        // Reused clients come back with their headers cleared, so the Add calls
                        // below do not pile onto the previous request's headers. This method
                        // leaves Proxy as the client already has it.
                        var client = WebClientPool.GetIdleWebClientObject();

                        // Prepare and post request data
                        client.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                        client.Headers.Add(HttpRequestHeader.AcceptCharset, "UTF-8");
                        client.Headers.Add("user_agent", UserAgent);

                        // Generate unique identifier for device
                        SHA1Managed oSHA1 = new SHA1Managed();
                        if (DeviceID == null)
                        {
                            DeviceID = Utils.GetUniqueId();
                        }
                        String uniqueIdentifierData = "?" + DeviceID;
                        // The hash is of "?" plus the device id. BitConverter prints it as
                        // uppercase hex pairs joined by dashes, and removing the dashes gives 40
                        // characters for SHA-1's 20 bytes.
                        String hash = BitConverter.ToString(oSHA1.ComputeHash(Encoding.UTF8.GetBytes(uniqueIdentifierData))).Replace("-", "");
                        client.Headers.Add("uniqueIdentifier", hash);
                        client.Headers.Add("platform", "windows");

                        // The Cookie header is added only once a session cookie has been stored.
                        if (cookie.Length > 0)
                        {
                            client.Headers.Add(HttpRequestHeader.Cookie, cookie);
                        }

                        client.Headers.Add("token", token);

                        byte[] arrSend = Encoding.UTF8.GetBytes(postData);

                        // UploadDataTaskAsync sends with POST when no method is given.
                        byte[] arrResult = await client.UploadDataTaskAsync(uri, arrSend);

                        // Done before returning so the next request carries the cookie from this
                        // reply.
                        KeepSessionCookie(client);

                        string sResult = Encoding.UTF8.GetString(arrResult);

                        // Returning the client puts it back among the idle ones while the pool is
                        // small; until then no other request is given it.
                        WebClientPool.ReturnToPool(client);

                        return sResult;
                    }
                    catch (WebException webException)
                    {
                        // The details are copied out so that HandleWebException can be awaited
                        // after the catch block has ended.
                        bExceptionOccurred = true;
                        StatusCode = webException.Status;
                        StatusMessage = webException.Message;
                        Response = webException.Response;
                    }

                    if (bExceptionOccurred)
                    {
                        int Result = await HandleWebException(StatusCode, StatusMessage, Response);
                        // HandleWebException returns 401 after signing in again succeeded,
                        // and 12, 14 or 16 for keep-alive failure, timeout and unknown error; only
                        // these repeat the request, up to MaxAttempts sends in all. Every other
                        // result, or the last attempt, ends the loop and the method returns "".
                        if ((Result != 401 && Result != 12 && Result != 14 && Result != 16) || ++attempts == MaxAttempts)
                        {
                            break;
                        }
                    }
                }
                while (bExceptionOccurred);
            }
            // Reached when no token could be got or the retry loop stopped. Callers must treat ""
            // as a failed request.
            return "";
        }

        async internal Task<String> PostRequestMultipart(string uri, MultipartFormDataContent multipartContent)
        {
            if (string.IsNullOrEmpty(token))
                await GetCSRFToken();

            if (!string.IsNullOrEmpty(token))
            {
                bool bExceptionOccurred = false;
                int attempts = 0;
                do
                {
                    WebExceptionStatus StatusCode = WebExceptionStatus.Success;
                    string StatusMessage = null;
                    WebResponse Response = null;

                    try
                    {
                        bExceptionOccurred = false;

                        var client = WebClientPool.GetIdleWebClientObject();

                        // Headers are cleared again and Proxy is set to null, so a pooled client
                        // carries neither earlier headers nor a system proxy into this call.
                        client.Headers.Clear();
                        client.Proxy = null;   // optimize the default proxy detection time (it is about 5 s worth otherwise)

                        // Prepare and post request data 
                        client.Headers.Add(HttpRequestHeader.Accept, "application/json");
                        client.Headers.Add(HttpRequestHeader.ContentType, "multipart/form-data; boundary=" + Boundary);
                        client.Headers.Add(HttpRequestHeader.UserAgent, UserAgent);

                        if (cookie.Length > 0)
                        {
                            client.Headers.Add(HttpRequestHeader.Cookie, cookie);
                        }

                        client.Headers.Add("token", token);
                        client.Headers.Add("platform", "windows");

                        // The whole multipart body is read into one in-memory array before
                        // sending.
                        byte[] arrSend = await multipartContent.ReadAsByteArrayAsync();

                        byte[] arrResult = await client.UploadDataTaskAsync(uri, arrSend);
                        String extractedString = System.Text.Encoding.UTF8.GetString(arrResult);

                        KeepSessionCookie(client);

                        WebClientPool.ReturnToPool(client);

                        return extractedString;
                    }
                    catch (WebException webException)
                    {
                        bExceptionOccurred = true;
                        StatusCode = webException.Status;
                        StatusMessage = webException.Message;
                        Response = webException.Response;
                    }
                    if (bExceptionOccurred)
                    {
                        int Result = await HandleWebException(StatusCode, StatusMessage, Response);
                        if ((Result != 401 && Result != 12 && Result != 14 && Result != 16) || ++attempts == MaxAttempts)
                        {
                            break;
                        }
                    }
                }
                while (bExceptionOccurred);
            }
            return "";
        }

        async internal Task<String> GetRequest(string uri, NameValueCollection QueryStringParameters = null)
        {
            if (string.IsNullOrEmpty(token))
                await GetCSRFToken();

            if (!string.IsNullOrEmpty(token))
            {
                bool bExceptionOccurred = false;
                int attempts = 0;
                do
                {
                    WebExceptionStatus StatusCode = WebExceptionStatus.Success;
                    string StatusMessage = null;
                    WebResponse Response = null;

                    try
                    {
                        bExceptionOccurred = false;

                        var client = WebClientPool.GetIdleWebClientObject();

                        client.Headers.Clear();
                        client.Proxy = null;   // optimize the default proxy detection time (it is about 5 s worth otherwise)

                        // Prepare and post request data 
                        client.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                        client.Headers.Add(HttpRequestHeader.AcceptCharset, "UTF-8");
                        client.Headers.Add(HttpRequestHeader.UserAgent, UserAgent);
                        // Added even when cookie is empty, unlike in the POST methods.
                        client.Headers.Add(HttpRequestHeader.Cookie, cookie);
                        client.Headers.Add("token", token);
                        client.Headers.Add("platform", "windows");
                        // The pool clears only Headers, so a reused client would still carry the
                        // query parameters of its previous GET. WebClient appends QueryString to
                        // the uri when sending.
                        client.QueryString.Clear();

                        if (QueryStringParameters != null && QueryStringParameters.Count > 0)
                        {
                            foreach (String key in QueryStringParameters.AllKeys)
                            {
                                // The NameValueCollection indexer joins several values for one key
                                // with commas, so a=1 and a=2 are added as the single value "1,2".
                                client.QueryString.Add(key, QueryStringParameters[key]);
                            }
                        }
                        // DownloadDataTaskAsync issues a GET.
                        byte[] sResult = await client.DownloadDataTaskAsync(uri);

                        KeepSessionCookie(client);

                        WebClientPool.ReturnToPool(client);

                        return Encoding.UTF8.GetString(sResult);
                    }
                    catch (WebException webException)
                    {
                        bExceptionOccurred = true;
                        StatusCode = webException.Status;
                        StatusMessage = webException.Message;
                        Response = webException.Response;
                    }
                    if (bExceptionOccurred)
                    {
                        int Result = await HandleWebException(StatusCode, StatusMessage, Response);
                        if ((Result != 401 && Result != 12 && Result != 14 && Result != 16) || ++attempts == MaxAttempts)
                        {
                            break;
                        }
                    }
                }
                while (bExceptionOccurred);
            }

            return "";
        }

        /// <summary>
        /// Saves the body at url to pathToSave and returns true. It returns false when no token
        /// could be got or anything failed; nothing is retried and HandleWebException is not used
        /// here.
        /// </summary>
        async internal Task<bool> DownloadFile(string url, string pathToSave)
        {
            if (string.IsNullOrEmpty(token))
                await GetCSRFToken();

            if (!string.IsNullOrEmpty(token))
            {
                try
                {
                    var client = WebClientPool.GetIdleWebClientObject();

                    client.Headers.Clear();
                    client.Proxy = null;   // optimize the default proxy detection time (it is about 5 s worth otherwise)


                    client.Headers.Add(HttpRequestHeader.Cookie, cookie);
                    client.Headers.Add(HttpRequestHeader.UserAgent, UserAgent);
                    client.Headers.Add("token", token);

                    await client.DownloadFileTaskAsync(new Uri(url), pathToSave);

                    WebClientPool.ReturnToPool(client);

                    return true;
                }
                catch (System.Exception)
                {
                    // Removes whatever part of the file was written; File.Delete does nothing when
                    // the file does not exist.
                    File.Delete(pathToSave);
                }
            }
            return false;
        }

        /// <summary>
        /// Only the connection errors listed below and protocol errors other than 401 are shown to
        /// the user. Statuses not named in the switch return 0 without any message.
        /// </summary>
        async private Task<int> HandleWebException(WebExceptionStatus status, String exceptionMessage, WebResponse response)
        {
            switch (status)
            {
                case WebExceptionStatus.KeepAliveFailure:
                    return 12;
                case WebExceptionStatus.Timeout:
                    return 14;
                case WebExceptionStatus.UnknownError:
                    return 16;
                case WebExceptionStatus.NameResolutionFailure:
                case WebExceptionStatus.ConnectFailure:
                case WebExceptionStatus.ConnectionClosed:
                case WebExceptionStatus.SecureChannelFailure:
                case WebExceptionStatus.ProxyNameResolutionFailure:
                    // Invoke runs the lambda on the UI thread and waits for it, since the request
                    // may have resumed on another thread. Clearing OverrideCursor drops any busy
                    // cursor a caller set.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        App.ShowMessage(exceptionMessage, true);
                        Mouse.OverrideCursor = null;
                    });
                    break;
                case WebExceptionStatus.ProtocolError:
                    if (response != null)
                    {
                        // The callback is awaited before 401 is returned, so the retry in the
                        // caller runs only after it has signed in again; a failed sign-in, like a
                        // protocol error with no response body, falls through to 0 and ends the retry.
                        if (((HttpWebResponse)response).StatusCode == HttpStatusCode.Unauthorized)
                        {
                            if (await UnauthorizedCallback.OnUnauthorized())
                                return 401;
                        }
                        else
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                App.ShowMessage(exceptionMessage, true);
                                Mouse.OverrideCursor = null;
                            });
                        }
                    }
                    break;
            }
            // Zero is none of the codes the callers retry on, so any path that reaches here ends
            // their loop with "".
            return 0;
        }
    }
}
