/*
 * Describes a GET request that acknowledges the alarm on one sensor and carries the
 * acknowledgement message in the query string. The request sends no body. ConvertStreamToJObject
 * ignores the response body and keeps only the HTTP status code. ConvertJObjectToAPIResult then
 * reads that value back into an AcknowledgeAPIResult.
 */
using System;
using Nancy;
using Newtonsoft.Json.Linq;
using JalvaNia.SMConnector.Connections.Prtg.Exceptions;

namespace JalvaNia.SMConnector.Connections.Prtg.API {
	public class AcknowledgeAlarmCall : IAPICall {
		private readonly string sensorId;
		private readonly string acknowledgeMessage;

		public AcknowledgeAlarmCall (string sensorId, string acknowledgeMessage) {
			this.sensorId = sensorId;
			// The message is URL-encoded once here, so Path can put it straight into the query
			// string.
			this.acknowledgeMessage = Nancy.Helpers.HttpUtility.UrlEncode(acknowledgeMessage);
		}

		public CallMethod Method => CallMethod.Get;

		public string Path => 
			$"/api/acknowledgealarm.htm?" +
			$"id={sensorId}" +
			$"&ackmsg={acknowledgeMessage}";

		public JObject Content => new JObject();

		public JObject ConvertStreamToJObject(System.Net.Http.HttpResponseMessage content) {
			try {
				//This should be an integer value that shows the status of the request
				dynamic o = new JObject();
				// Converting the status code enum gives its numeric value, for example 200 for OK.
				o.StatusCode = Convert.ToInt16(content.StatusCode);
				return o;
			} catch (Exception e) when (e is FormatException || e is InvalidCastException) {
				throw new Exceptions.APIParseException("Could not parse the HTTP Status code to an integer", e);
			}
		}

		public IAPIResult ConvertJObjectToAPIResult(JObject content) {
			try {
				var result = new AcknowledgeAPIResult();
				
				//Try to parse the status code
				result.StatusCode = (int)content["StatusCode"];
				
				return result;
			}
			catch (Exception e) when (e is ArgumentNullException || e is FormatException) {
				//Something went wrong while parsing the status code return exception
				throw new Exceptions.APIParseException("Could not parse the JObject to an API result", e);
			}
		}
	}
}
