/*
 * Sends IAPICall requests to an HTTP API and hands back the reply body as a JObject. Each call
 * object supplies the relative path, method, body, media type and authorization header;
 * TrySendAsync joins the path to the base address, maps 401 and 400 replies to call-specific
 * exceptions, and turns transport failures and bad URIs into connector exceptions. Response bodies
 * are read synchronously and logged cut to 200 characters.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalvaNia.Common.Logging;
using JalvaNia.SMConnector.Connections.Common;
using JalvaNia.SMConnector.Connections.Common.API;
using JalvaNia.SMConnector.Connections.Common.Exceptions;
using JalvaNia.SMConnector.Core;

namespace JalvaNia.SMConnector.Connections.AzureMonitor.API
{
    public interface IAPIEndpoint
    {
        Task<JObject> TrySendAsync(IAPICall apiCall);
    }

    public class AzureMonitorAPIEndpoint : IAPIEndpoint
    {
        private readonly Log log;

        /// <summary>
        /// Call paths carry no leading slash, so apiHostname must end with '/'. The Accept header
        /// goes on the client's defaults, so a supplied HttpClient keeps it for all its other
        /// requests.
        /// </summary>
        public AzureMonitorAPIEndpoint(string apiHostname = "https://management.azure.com/", HttpClient httpClient = null)
        {
            client = httpClient ?? new HttpClient();
            baseAddress = apiHostname;
            log = LogWrapper.Instance.Log;
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }

        public async Task<JObject> TrySendAsync(IAPICall apiCall)
        {
            log.LogDebugMessage($"Method: {apiCall.Method}; Path: {apiCall.Path}");
            try
            {
                HttpRequestMessage request = new HttpRequestMessage
                {
                    RequestUri = new Uri(baseAddress + apiCall.Path),
                    Method = apiCall.Method
                };
                // Only POST gets a body; a null Content becomes an empty one.
                if (request.Method == HttpMethod.Post)
                {
                    request.Content = new StringContent(apiCall.Content ?? string.Empty, Encoding.UTF8, apiCall.MediaType);
                }
                request.Headers.Authorization = apiCall.AuthorizationHeader();
                HttpResponseMessage response = await client.SendAsync(request);
                log.LogDebugMessage($"Status code: {response.StatusCode}");
                JObject contentObject = null;
                // A 401 throws APIAuthenticationException only when error is invalid_client; any
                // other 401 reaches EnsureSuccessStatusCode, whose HttpRequestException is caught
                // below and rethrown as HttpClientTimeoutOrCanceledException.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    contentObject = ConvertStreamToJObject(GetResponseBody(response));
                    if (contentObject.TryGetValue("error", out JToken errorToken) && errorToken.ToString() == "invalid_client")
                    {
                        throw new APIAuthenticationException(
                            contentObject.TryGetValue("error_description", out JToken errorDescriptionToken) ? errorDescriptionToken.ToString() : string.Empty,
                            apiCall);
                    }
                }
                if (response.StatusCode == HttpStatusCode.BadRequest)
                {
                    // HandleBadRequest may throw its own exception; if it returns,
                    // EnsureSuccessStatusCode still throws for the 400.
                    contentObject = ConvertStreamToJObject(GetResponseBody(response));
                    apiCall.HandleBadRequest(contentObject);
                }
                response.EnsureSuccessStatusCode();
                contentObject = ConvertStreamToJObject(GetResponseBody(response));
                return contentObject; //should only return if status successcode + ensureSucceedstatus code
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                log.LogDebugMessage($"Api request exception, baseAddress: {baseAddress}, exception: {ex}");
                throw new HttpClientTimeoutOrCanceledException();
            }
            catch (Exception ex) when (ex is UriFormatException || ex is ArgumentException)
            {

                throw new InvalidUriException(baseAddress + apiCall.Path, ex, apiCall);
            }
        }

        private JObject ConvertStreamToJObject(string content)
        {
            try
            {
                return JObject.Parse(content); // Necessary to convert to readable format
            }
            catch (JsonReaderException ex)
            {
                // A non-JSON body, including on a 401 or 400 reply, surfaces as APIParseException,
                // which neither catch in TrySendAsync filters.
                throw new APIParseException($"Could not convert content '\"{content}\"' to a JObject", ex);
            }
        }
        
        private string GetResponseBody(HttpResponseMessage response)
        {
            // Blocks on Result; a 500-character body is logged as its first 200 characters but
            // returned whole.
            string content = response.Content.ReadAsStringAsync().Result;
            var shortenedBody = content.Length > 200 ? content.Substring(0, 200) : content;
            log.LogDebugMessage($"Content body (stripped): {shortenedBody}");
            return content;
        }

        private readonly HttpClient client;
        private string baseAddress;
    }
}
