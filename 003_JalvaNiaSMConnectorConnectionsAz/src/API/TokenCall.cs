/*
 * Obtains an OAuth2 access token with the client-credentials grant and wraps the reply as a
 * TokenResult. TokenCall posts a form-encoded body to the tenant's token path; the endpoint
 * returns the JSON, ConvertJObjectToAPIResult maps it, and GetHttpHeader yields the scheme and
 * token pair that the alert calls take as their HttpHeader. IsExpired tells when a new token must
 * be fetched.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalvaNia.Common.Logging;
using JalvaNia.SMConnector.Connections.Common.API;
using JalvaNia.SMConnector.Connections.Common.Exceptions;
using JalvaNia.SMConnector.Core;

namespace JalvaNia.SMConnector.Connections.AzureMonitor.API
{
    public class TokenResult : IAPIResult
    {
        /// <summary>
        /// These private properties are filled through JsonProperty and read only by GetHttpHeader
        /// and IsExpired.
        /// </summary>
        [JsonProperty("token_type", Required = Required.DisallowNull)]
        private string TokenType { get; set; }

        [JsonProperty("access_token", Required = Required.DisallowNull)]
        private string AccessToken { get; set; }

        [JsonProperty("expires_in", Required = Required.DisallowNull)]
        private string ExpiresIn { get; set; }

        [JsonProperty("expires_on", Required = Required.DisallowNull)]
        private string ExpiresOn { get; set; }

        public KeyValuePair<string, string> GetHttpHeader()
        {
            return new KeyValuePair<string, string>(TokenType, AccessToken);
        }

        public bool IsExpired()
        {
            // The clock starts when the object is created, that is at deserialization: ExpiresIn
            // "3599" means expired 3599 seconds later. ExpiresIn must be integer text, or
            // Int32.Parse throws.
            return System.DateTime.UtcNow > creationDate.AddSeconds(System.Int32.Parse(ExpiresIn));
        }

        private System.DateTime creationDate = System.DateTime.UtcNow;
    }

    public class TokenCall : IAPICall
    {
        /// <summary>
        /// These IAPICall members have no use in a token request and throw on any get or set.
        /// </summary>
        public string SubscriptionId { get => throw new System.NotSupportedException(); set => throw new System.NotSupportedException(); }
        public string APIVersion { get => throw new System.NotSupportedException(); set => throw new System.NotSupportedException(); }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string TenantId { get; set; }

        /// <summary>
        /// Relative to whatever base address the endpoint was built with.
        /// </summary>
        public string Path { get => $"{TenantId}/oauth2/token"; }

        public HttpMethod Method { get => HttpMethod.Post; }
        /// <summary>
        /// resource and client_secret are URL-encoded; client_id goes in as given.
        /// </summary>
        public string Content { get => "grant_type=client_credentials" +
                                       $"&resource={HttpUtility.UrlEncode("https://management.core.windows.net/")}" +
                                       $"&client_id={ClientId}" +
                                       $"&client_secret={HttpUtility.UrlEncode(ClientSecret)}"; }
        public string MediaType { get => "application/x-www-form-urlencoded"; }
        /// <summary>
        /// Setting is ignored and reading yields a pair of nulls.
        /// </summary>
        public KeyValuePair<string, string> HttpHeader { get => default; set { } }

        private readonly Log log = LogWrapper.Instance.Log;

        public IAPIResult ConvertJObjectToAPIResult(JObject content)
        {
            try
            {
                var jsonSerializerSetting = new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                };

                return JsonConvert.DeserializeObject<TokenResult>(JsonConvert.SerializeObject(content), jsonSerializerSetting);
            }
            catch (System.ArgumentOutOfRangeException e)
            {
                throw new APIParseException("Could not parse the API response to a Json format that was expected", e);
            }
            catch (JsonSerializationException e)
            {
                throw new APIParseException("Could not convert Json object to an API result", e);
            }
        }

        public void HandleBadRequest(JObject content)
        {
            if (content.TryGetValue("error", out JToken error))
            {
                // Here error is a plain string code; only these two codes throw, and any other 400
                // goes on to the endpoint's EnsureSuccessStatusCode.
                if (error.ToString() == "unauthorized_client" || error.ToString() == "invalid_request")
                    throw new APIAuthenticationException(content.TryGetValue("error_description", out JToken errorDescription) ? errorDescription.ToString() : string.Empty, this);
            }
        }

        public AuthenticationHeaderValue AuthorizationHeader()
        {
            // No Authorization header is sent; the credentials travel in the body.
            return null;
        }
    }
}
