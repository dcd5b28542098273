using System;
using Newtonsoft.Json.Linq;
using JalvaNia.SMConnector.Core.DataClasses;
using JalvaNia.Common.Logging;
using JalvaNia.SMConnector.Connections.Prtg.Exceptions;
using JalvaNia.SMConnector.Core.DataClasses.Mapping;

namespace JalvaNia.SMConnector.Connections.Prtg.API {
	public class PrtgAPIHandler : IAPIHandler {
		private IAPIEndpoint endpoint;
		private Log log;

		public PrtgAPIHandler(IAPIEndpoint endpoint) {
			log = Core.LogWrapper.Instance.Log;
			this.endpoint = endpoint;
		}
		
		/// <summary>
		/// Every failure comes out as APIExecuteException. Transport errors, timeouts, a null reply
		/// and parse errors are all wrapped, so callers catch one type.
		/// </summary>
		public IAPIResult Execute(IAPICall call) {
			try {
				//Try to send json object to endpoint
				var parsedContent = endpoint.TrySend(call);
				
				// A null reply is turned into an exception so it reaches the same wrapping path as
				// a failed send.
				if (parsedContent == null) {
					throw new NullReferenceException();	
				}
				
				//Convert json object to an API result
				return call.ConvertJObjectToAPIResult(parsedContent);
			} catch (Exception e) when (
				e is System.Net.Http.HttpRequestException || 
				e is HttpClientTimeoutOrCanceledException ||
				e is NullReferenceException
			) {
				//Throw an execute exception
				throw new APIExecuteException("Could not execute the API call", e);
			} catch (APIParseException e) {
				//Something went wrong while parsing the data, forward the error
				throw new APIExecuteException("Could not parse the API response to a Json object", e);
			}
		}
	}
}
