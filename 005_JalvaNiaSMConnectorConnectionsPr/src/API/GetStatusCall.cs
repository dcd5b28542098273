using System;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalvaNia.Common.Logging;
using JalvaNia.SMConnector.Connections.Prtg.Exceptions;

namespace JalvaNia.SMConnector.Connections.Prtg.API {
	public class GetStatusCall : IAPICall {
		private readonly Log log;

		public GetStatusCall() {
			log = Core.LogWrapper.Instance.Log;
		}
    
		public CallMethod Method => CallMethod.Get;

		/// <summary>
		/// The handler reads UserTimeZone and Version from this response at startup.
		/// </summary>
		public string Path => "api/getstatus.htm?id=0";

		public JObject Content => new JObject();

		/// <summary>
		/// The body handling matches GetAlarmResultsCall: a blocking read, a 200-character log
		/// excerpt, and the full body parsed.
		/// </summary>
		public JObject ConvertStreamToJObject(HttpResponseMessage content) {
			// Get the string of what is sent (this getter blocks the thread)
            var stringBody = content.Content.ReadAsStringAsync().Result;
            
            // Strip the value so that it can fit in a nice log event
            var strippedStringBody = stringBody.Length > 200
				? stringBody.Substring(0, 200)
				: stringBody;
            
            //Log what the body was
            log.LogDebugMessage($"Content body (stripped): {strippedStringBody}");
            
			try {
				//Data is alright, return as JObject
				return JObject.Parse(stringBody);
			} catch (JsonReaderException e) {
				//Something went wrong while parsing the data
			
				//Log
				log.LogEvent("CONN_PRTG_API_PARSE_EXCEPTION", e, strippedStringBody);
			
				//Throw non parse exception
				throw new APIParseException($"Could not convert content: \"{strippedStringBody}\" to a JObject", e);
			}
		}
    
		/// <summary>
		/// The whole response object maps onto GetStatusResult. Null values are skipped, so those
		/// properties stay null instead of failing deserialization.
		/// </summary>
		public IAPIResult ConvertJObjectToAPIResult(JObject content) {
			//Try to convert the response body
			try {
				var settings = new JsonSerializerSettings
				{
					NullValueHandling = NullValueHandling.Ignore
				};
				
				return JsonConvert.DeserializeObject<GetStatusResult>(
					JsonConvert.SerializeObject(content), 
					settings
				);
			} catch (ArgumentOutOfRangeException e) {
				throw new APIParseException("Could not parse the API response to a Json format that was expected", e);
			} catch (JsonSerializationException e) {
				throw new APIParseException("Could not convert Json object to an API result", e);
			}
		}
	}
}
