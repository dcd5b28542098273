using System;
using Nancy;
using Nancy.Extensions;

namespace JalvaNia.SMConnector.Connections.Prtg {
	public class NotificationReceiver : NancyModule {
		/// <summary>
		/// This is static because Nancy creates module instances itself. PrtgConnectionHandler sets
		/// it in its constructor, and it stays null until then.
		/// </summary>
		public static IPrtgConnectionHandler Handler;
		private readonly JalvaNia.Common.Logging.Log log = Core.LogWrapper.Instance.Log;
		
		public NotificationReceiver() {
			//Receives data from a webhook in PRTG and process it
			//with connection handler.
			Post[string.Empty] = _ => {
				var content = Request.Body.AsString();
				
				// Log data that was sent from PRTG.
				log.LogEvent("CONN_PRTG_NOTIFICATION_INCOMING", null, content, Request.UserHostAddress);
				
				// HandleSensor sleeps 30 seconds, so each webhook request is held at least that
				// long. Bad input gets a 400 and any other failure a 500.
				try {
					// Handle the data.
					Handler.HandleSensor(content);
					
					// Send OK response.
					return 200;
				} catch (Exceptions.NotificationHandlingException e) {
					// An exception has occurred when the data did not contain the right types of values.
					
					// Log the error and data.
					log.LogEvent("CONN_PRTG_NOTIFICATION_ERROR", e, content);
					
					// Send Bad request response.
					return 400;
				} catch (Exception e) {
					// An exception has occurred when handling the data.
					
					// Log the error and data.
					log.LogEvent("CONN_PRTG_NOTIFICATION_ERROR_UNCAUGHT", e, content);
					
					// Send Internal Server Error response.
					return 500;
				}
			};
		}
	}
}
