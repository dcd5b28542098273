/*
 * Describes a GET for one follow-on page of a subscription's alerts, selected by a continuation
 * token. AzureMonitorAPIHandler sets APIVersion and HttpHeader before sending, then passes the
 * parsed JSON to ConvertJObjectToAPIResult.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalvaNia.SMConnector.Connections.AzureMonitor.API.ApiResults;
using JalvaNia.SMConnector.Connections.Common.API;
using JalvaNia.SMConnector.Connections.Common.Exceptions;

namespace JalvaNia.SMConnector.Connections.AzureMonitor.API
{
	public class AlertsGetAllNextLinkCall : IAPICall
	{
		public string SubscriptionId { get; set; }
		public string APIVersion { get; set; }
		public string CToken { get; set; }

		/// <summary>
		/// CToken is appended without URL encoding, so it must already be valid inside a query
		/// string.
		/// </summary>
		public string Path => $"subscriptions/{SubscriptionId}/providers/Microsoft.AlertsManagement"
			+ $"/alerts?api-version={APIVersion}"
			+ $"&ctoken={CToken}";

		public HttpMethod Method => HttpMethod.Get;

		public string Content { get; }
		public string MediaType => "application/json";
		public KeyValuePair<string, string> HttpHeader { get; set; }
		
		public IAPIResult ConvertJObjectToAPIResult(JObject content)
		{
			// Serializes the JObject back to JSON text so it can be bound to
			// AlertCollectionApiResult.
			return JsonConvert.DeserializeObject<AlertCollectionApiResult>(JsonConvert.SerializeObject(content));
		}

		public void HandleBadRequest(JObject content)
		{
			if (content.TryGetValue("error", out var error))
			{
					// Only a body with an error property throws; any other body returns without an
					// exception.
					throw new APIExecuteException((error["message"]).ToString() + " in call.", new Exception(), this);
			}
		}
		public AuthenticationHeaderValue AuthorizationHeader()
		{
			// The header key becomes the authentication scheme and its value the credential.
			return new AuthenticationHeaderValue(HttpHeader.Key, HttpHeader.Value);
		}

	}
}
