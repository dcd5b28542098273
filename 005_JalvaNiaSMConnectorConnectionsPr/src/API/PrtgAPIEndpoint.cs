/*
 * Sends PRTG API calls over one HttpClient and signs each request by appending the account name
 * and passhash to the call's query string. TrySend blocks until the request finishes and logs the
 * status code. Timeouts and HTTP failures are logged as events and rethrown. A successful response
 * goes back to the call object, which parses it into a JObject. The credentials and the client are
 * fixed at construction and shared by every call made through this instance.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace JalvaNia.SMConnector.Connections.Prtg.API
{
    public class PrtgAPIEndpoint : IAPIEndpoint
    {
        readonly JalvaNia.Common.Logging.Log log;
        readonly string username;
        readonly string passhash;
        HttpClient client;

        /// <summary>
        /// prtgHostname must be an absolute URI or the Uri constructor throws; a non-empty domain
        /// is prefixed with a backslash, so domain "dom" and user "svc" give "dom\svc".
        /// </summary>
        public PrtgAPIEndpoint(string prtgHostname, string domain, string username, string passhash)
        {
            log = Core.LogWrapper.Instance.Log;
            this.username = username;
            if (!string.IsNullOrEmpty(domain))
                this.username = $"{domain}\\{username}";
            this.passhash = passhash;

            client = new HttpClient { BaseAddress = new Uri(prtgHostname) };
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        }

        public JObject TrySend(IAPICall apiCall)
        {
            // The credentials are joined with '&', so Path must already carry a query string; the
            // second copy masks the passhash so the logs never hold it.
            var uri = apiCall.Path + $"&username={username}" + $"&passhash={passhash}";
            var loggedUri = apiCall.Path + $"&username={username}" + "&passhash=***";
            log.LogDebugMessage($"Method: {apiCall.Method}; Path: {loggedUri}");
            System.Net.Http.HttpResponseMessage response;
            try
            {
                Task<System.Net.Http.HttpResponseMessage> task;
                switch (apiCall.Method)
                {
                    case CallMethod.Get:
                        task = client.GetAsync(uri);
                        break;
                    // Post and Update land here: no request is sent and the caller receives null
                    // instead of an exception.
                    default:
                        return null;
                }

                // Waits for the request without throwing, so a timeout shows as a canceled task.
                ((IAsyncResult)task).AsyncWaitHandle.WaitOne();
                if (task.IsCanceled)
                    throw new Exceptions.HttpClientTimeoutOrCanceledException();

                // A failed request rethrows its own HttpRequestException, which the filter below
                // catches.
                response = task.GetAwaiter().GetResult();

                log.LogDebugMessage($"Status code: {response.StatusCode}");
                // Unauthorized gets its own event first; EnsureSuccessStatusCode then throws
                // HttpRequestException for it, as it does for any non-2xx status.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    log.LogEvent("CONN_PRTG_API_UNAUTHORIZED", null, loggedUri);
                }
                response.EnsureSuccessStatusCode();
            }
            catch (Exception ex) when (ex is Exceptions.HttpClientTimeoutOrCanceledException || ex is System.Net.Http.HttpRequestException)
            {
                log.LogEvent("CONN_PRTG_API_REQUEST_EXCEPTION", ex, client.BaseAddress);
                throw;
            }

            // Parsing is left to the call object, so each call type decides how its response body
            // maps to JSON.
            return apiCall.ConvertStreamToJObject(response);
        }
    }
}
