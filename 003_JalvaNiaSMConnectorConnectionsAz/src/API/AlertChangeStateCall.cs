/*
 * Describes one POST request that asks the Alerts Management API to move a single alert into a new
 * state. Everything the service needs travels in the query string; Content has no setter, so it
 * stays null and the endpoint sends an empty body.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalvaNia.SMConnector.Connections.Common.API;
using JalvaNia.SMConnector.Connections.Common.Exceptions;

namespace JalvaNia.SMConnector.Connections.AzureMonitor.API
{
    public class AlertChangeStateCall : IAPICall
    {
        public string SubscriptionId { get; set; }
        public string APIVersion { get; set; }
        public string AlertId {get;set;}
        public AlertState NewState { get; set; }

        public string Path
        {
            get
            {
                // The enum is written by name: subscription s1, alert a1, version v and Closed
                // give
                // subscriptions/s1/providers/Microsoft.AlertsManagement/alerts/a1/changestate?api-version=v&newState=Closed.
                return $"subscriptions/{SubscriptionId}" +
                    $"/providers/Microsoft.AlertsManagement" +
                        $"/alerts/{AlertId}/changestate" +
                            $"?api-version={APIVersion}" + $"&newState={NewState}";
            }
        }

        public HttpMethod Method => HttpMethod.Post;
        public string Content { get; }
        public string MediaType => "application/json";
        public KeyValuePair<string, string> HttpHeader { get;  set; }

        public IAPIResult ConvertJObjectToAPIResult(JObject content)
        {
            return null;
        }

        public void HandleBadRequest(JObject content)
        {
            // When the reply has no error member this returns quietly, leaving the endpoint's
            // EnsureSuccessStatusCode to throw for the 400.
            if (content.TryGetValue("error", out JToken error))
            {
                throw new APIExecuteException(error["message"] + " in call.", new System.Exception(), this);
            }
        }

        public AuthenticationHeaderValue AuthorizationHeader()
        {
            return new AuthenticationHeaderValue(HttpHeader.Key, HttpHeader.Value);
        }
    }
}
