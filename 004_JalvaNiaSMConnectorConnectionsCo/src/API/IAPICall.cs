/*
 * Describes one HTTP API request (method, path, body with media type, headers) plus hooks that
 * turn a JSON response into an IAPIResult or handle a bad request.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;

namespace JalvaNia.SMConnector.Connections.Common.API
{
    public interface IAPICall
    {
        /// <summary>
        /// Set-only, like APIVersion, so callers can supply the value but cannot read it back
        /// through this interface.
        /// </summary>
        string SubscriptionId { set; }

        string APIVersion { set; }

        string Path { get; }

        HttpMethod Method { get; }

        string Content { get; }

        string MediaType { get; }

        KeyValuePair<string, string> HttpHeader { get; set; }

        IAPIResult ConvertJObjectToAPIResult(JObject content);

        void HandleBadRequest(JObject content);

        AuthenticationHeaderValue AuthorizationHeader();
    }
}
