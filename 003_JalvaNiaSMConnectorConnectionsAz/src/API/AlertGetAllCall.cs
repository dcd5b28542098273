/*
 * Builds the GET request that lists the alerts of one subscription and turns the reply into an
 * AlertCollectionApiResult page. Path assembles the query from the filter properties, or, when a
 * continuation token from an earlier page is set, from that token alone. The endpoint sends it
 * with the scheme and token pair held in HttpHeader.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json.Linq;
using JalvaNia.SMConnector.Connections.Common.API;
using JalvaNia.SMConnector.Connections.AzureMonitor.API.ApiResults;
using JalvaNia.SMConnector.Connections.Common.Exceptions;
using Newtonsoft.Json;

namespace JalvaNia.SMConnector.Connections.AzureMonitor.API
{
    public class AlertGetAllCall : IAPICall
    {
        public string SubscriptionId {get;set;}
        public string APIVersion {get;set;}
        public string CustomTimeRange { get; set; } // Expects WithStartTime,WithEndTime or DateUTC https://docs.microsoft.com/en-us/rest/api/monitor/alertsmanagement/alerts/getall#timeparameter
        public string CToken { get; set; }
        public string TimeRange { get; set; }
        /// <summary>
        /// Extra query pairs, appended last in dictionary order; they are left out whenever CToken
        /// is set.
        /// </summary>
        public Dictionary<string, string> Parameters { get; set; }

        public string Path
        {
            get
            {
                StringBuilder queryBuilder = new StringBuilder();
                if (Parameters != null)
                {
                    foreach (KeyValuePair<string, string> pair in Parameters)
                    {
                        // Uri.EscapeUriString escapes characters such as spaces but leaves '&' and
                        // '=' as they are, so each pair stays its own key=value.
                        queryBuilder.Append(Uri.EscapeUriString($"&{pair.Key}={pair.Value}"));
                    }
                }
                var path = $"subscriptions/{SubscriptionId}" +
                    $"/providers/Microsoft.AlertsManagement" +
                        $"/alerts?api-version={APIVersion}";

                if (!string.IsNullOrEmpty(CToken))
                {
                    //CToken always has queryparameters, so if given return direct path with ctoken
                    return path + $"&ctoken={CToken}";
                }

                // includeContext is always sent, and timeRange only when no customTimeRange is
                // given: TimeRange 1h, IncludeContext true and Parameters {severity: Sev1} give
                // alerts?api-version=v&includeContext=true&timeRange=1h&severity=Sev1.
                return path +
                    $"{(!string.IsNullOrEmpty(CustomTimeRange) ? $"&customTimeRange={CustomTimeRange}" : string.Empty)}" +
                    $"{(SortByField != null ? $"&sortBy={SortByField.Value}" : string.Empty)}" +
                    $"{(IncludeContext ? "&includeContext=true" : "&includeContext=false")}" +
                    $"{(!string.IsNullOrEmpty(TimeRange) && string.IsNullOrEmpty(CustomTimeRange) ? $"&timeRange={TimeRange}" : string.Empty )}" +
                    $"{queryBuilder}";
            }
        }

        public HttpMethod Method => HttpMethod.Get;
        public string Content { get; }
        public string MediaType => "application/json";
        public KeyValuePair<string, string> HttpHeader { get;  set; }
        public AlertsSortByField SortByField { get; set; }
        public bool IncludeContext { get; set; }

        public IAPIResult ConvertJObjectToAPIResult(JObject content)
        {
            // Round-trips the JObject through JSON text so the attribute-mapped properties and the
            // context converter apply.
            return JsonConvert.DeserializeObject<AlertCollectionApiResult>(JsonConvert.SerializeObject(content));
        }

        public void HandleBadRequest(JObject content)
        {
            if (content.TryGetValue("error", out JToken error))
            {
                throw new APIExecuteException(error["message"].ToString() + " in call.", new Exception(), this);
            }
        }

        public AuthenticationHeaderValue AuthorizationHeader()
        {
            return new AuthenticationHeaderValue(HttpHeader.Key, HttpHeader.Value);
        }
    }
}
