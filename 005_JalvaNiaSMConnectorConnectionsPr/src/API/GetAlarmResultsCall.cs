using System;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalvaNia.Common.Logging;
using JalvaNia.SMConnector.Connections.Prtg.Exceptions;

namespace JalvaNia.SMConnector.Connections.Prtg.API {
	public class GetAlarmResultsCall : IAPICall {
		private readonly string sensorId;
		private readonly Log log;

		public GetAlarmResultsCall(string sensorId) {
			log = Core.LogWrapper.Instance.Log;
			this.sensorId = sensorId;
		}
    
		public CallMethod Method => CallMethod.Get;

		/// <summary>
		/// filter_objid limits the table to the one sensor, so the first row is the match. The
		/// column list decides which PrtgAPIResult fields can be filled.
		/// </summary>
		public string Path =>
			// All big columns in PRTG
			@"api/table.json?json&columns=objid,type,name,tags,active,downtime,downtimetime,downtimesince,uptime,uptimetime,uptimesince,knowntime,cumsince,sensor,interval,lastcheck,lastup,lastdown,device,group,probe,grpdev,notifiesx,intervalx,access,dependency,probegroupdevice,status,message,priority,lastvalue,upsens,downsens,downacksens,partialdownsens,warnsens,pausedsens,unusualsens,undefinedsens,totalsens,favorite,schedule,comments" + $"&filter_objid={sensorId}";

		public JObject Content => new JObject();

		/// <summary>
		/// The body read blocks. Only the first 200 characters go to the debug log and exception
		/// messages (a 5000-character body logs 200), but the whole body is parsed.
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
		/// Rows are expected under an empty-string key, and a missing key throws APIParseException.
		/// An empty row array makes tokenBody[0] throw ArgumentOutOfRangeException, which is
		/// reported the same way.
		/// </summary>
		public IAPIResult ConvertJObjectToAPIResult(JObject content) {
			// Go to the array of the response
			if (!content.TryGetValue(string.Empty, out var tokenBody)) {
				throw new APIParseException("Could not parse the API response to a Json format that was expected");
			}
            
			//Try to convert the response body
			try {
				//Take the first item of the array
				var firstBody = tokenBody[0];
				
				// Null fields are skipped, so PrtgAPIResult keeps its defaults instead of failing
				// on value-type properties.
				var settings = new JsonSerializerSettings
				{
					NullValueHandling = NullValueHandling.Ignore
				};
				
				return JsonConvert.DeserializeObject<PrtgAPIResult>(
					JsonConvert.SerializeObject(firstBody), 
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
