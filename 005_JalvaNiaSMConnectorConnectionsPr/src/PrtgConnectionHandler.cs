using System;
using System.Threading;
using Newtonsoft.Json.Linq;
using Nancy.Hosting.Self;
using JalvaNia.SMConnector.Core.DataClasses;
using JalvaNia.Common.Logging;
using JalvaNia.SMConnector.Connections.Prtg.API;
using JalvaNia.SMConnector.Connections.Prtg.Exceptions;
using JalvaNia.SMConnector.Core;

namespace JalvaNia.SMConnector.Connections.Prtg {
	public class PrtgConnectionHandler : IPrtgConnectionHandler, IDisposable {
		private readonly Log log;
		
		private NancyHost host;
		private readonly IAPIHandler apiHandler;
		private TimeZoneInfo prtgTimeZone;
		
		/// <summary>
		/// This registers itself as the static webhook handler and starts the server, then queries
		/// PRTG status. If that query fails, the server is disposed and the exception is rethrown.
		/// </summary>
		public PrtgConnectionHandler(IAPIHandler apiHandler, int webserverPort) {
			log = LogWrapper.Instance.Log;
			this.apiHandler = apiHandler;

			//Give notification receiver webserver a static handler to handle incoming requests
			NotificationReceiver.Handler = this;
			
			// Set-up Nancy Host
			var hostConfiguration = new HostConfiguration {
				UrlReservations = { CreateAutomatically = true },
				RewriteLocalhost = true, //convert localhost (only) to wildcard (*)
				UnhandledExceptionCallback = e => {
					//This method handles every uncaught exception in Nancy
					log.LogEvent("CONN_PRTG_NANCY_UNCAUGHT_EXCEPTION", e);
					return;
				}
			};
			
			// Set-up the webserver
			SetUp(hostConfiguration, webserverPort);
			
			//Get the status to check if the api link works and parse the users time zone
			GetStatusResult status;
			try {
				status = this.apiHandler.Execute(new GetStatusCall()) as GetStatusResult;
			} catch {
				// The web server started above is released when the connection can't be made
				host.Dispose();
				throw;
			}
			// A missing status or an unknown zone leaves prtgTimeZone null, and startup continues.
			LoadTimeZone(status?.UserTimeZone);
			
			//Log
			log.LogEvent("CONN_PRTG_STARTED", null, status != null ? status.UserTimeZone : "unknown", status != null ? status.Version : "unknown");
		}
		
		public HandleAlert HandleAlert { get; set; }

		/// <summary>
		/// Only a Status of exactly "Up" marks the alert as an update. Every public property of the
		/// result is copied into the Context XML.
		/// </summary>
		public Alert GetSensorInformation(int sensorId) {
			// Now get more information through the API
			var result = apiHandler.Execute(new GetAlarmResultsCall(sensorId.ToString())) as PrtgAPIResult;
			
			//Parse priority to a by SMConnector core usable severity level
			var severity = Severity.INFORMATIONAL;
			// Priority 1–2 maps to INFORMATIONAL and 3–4 to WARNING. Anything else, including 0
			// and 5, maps to CRITICAL.
			switch (result.Priority) {
				case 1:
				case 2:
					severity = Severity.INFORMATIONAL;
					break;
				case 3:
				case 4:
					severity = Severity.WARNING;
					break;
				default:
					severity = Severity.CRITICAL;
					break;
			}

			// Insert information into an alert object
			var alert = new Alert {
				AlertId = result.Objid.ToString(),
				Name = result.Name,
				Source = result.Device,
				Context = new System.Xml.XmlDocument(),
				Severity = severity,
				IsUpdate = result.Status.Equals("Up"),
			};
			
			//Add each big column to the context
			var properties = result.GetType().GetProperties();
			var alertProperties = alert.Context.CreateElement("alertProperties");
			alert.Context.AppendChild(alertProperties);
			// Each property becomes an element of the same name under alertProperties, and a null
			// value gives an empty element.
			foreach (var property in properties) {
				//Create new header
				var element = alert.Context.CreateElement(property.Name);
				
				//Add value to new header
				var value = property.GetValue(result);
				element.InnerText = value?.ToString() ?? string.Empty;
				
				//Add header to xml
				alertProperties.AppendChild(element);
			}
			
			return alert;
		}

		/// <summary>
		/// Failures are logged and rethrown so PrtgConnection can cancel the record.
		/// </summary>
		public void AcknowledgeAlert(string sensorId, string acknowledgeMessage) {
			//Acknowledge sensor in PRTG
			try {
				//Attempt to acknowledge sensor and print success message
				
				//This call will throw an api execute exceptions
				apiHandler.Execute(new AcknowledgeAlarmCall(sensorId, acknowledgeMessage));
				log.LogEvent("CONN_PRTG_ACKNOWLEDGED_SUCCESS", null, sensorId);
			} catch (APIExecuteException e) {
				//Log failed message with exception cause
				log.LogEvent("CONN_PRTG_ACKNOWLEDGED_FAIL", e, sensorId);

				// Throw the exception again to tell the handler (connection) it was not successful
				throw;
			}
		}

		/// <summary>
		/// The body must be an integer sensor id; anything else is logged and rethrown as
		/// NotificationHandlingException. The 30-second sleep runs on the webhook request thread.
		/// </summary>
		public void HandleSensor(string sensorIdText) {
			try {
				// Parse the id
				int sensorId = int.Parse(sensorIdText);
				
				//Wait a delay to make sure it gets the latest updated information of PRTG.
				Thread.Sleep(30000);
				
				//Get sensor info
				var alert = GetSensorInformation(sensorId);
				
				//Return alert back to connection
				HandleAlert(alert);
			} catch (Exception e) when (
				e is FormatException ||
				e is ArgumentNullException ||
				e is APIExecuteException
			) {
				//Logging
				if (e is FormatException || e is ArgumentNullException)
					log.LogEvent("CONN_PRTG_REQUEST_INVALID", e, sensorIdText);

				//Return exception
				throw new NotificationHandlingException(e.Message, e);
			}
		}
		
		/// <summary>
		/// RewriteLocalhost turns the localhost URL into a wildcard binding. Start failures are
		/// logged and rethrown.
		/// </summary>
		public void SetUp(HostConfiguration hostConfiguration, int webserverPort) {
			try {
				// Setup web url to listen to
				var url = new Uri($"http://localhost:{webserverPort}/");
				
				// Setup webserver
				host = new NancyHost(hostConfiguration, url);
				host.Start();
				
				// Log message
				log.LogDebugMessage($"Started the webserver on {url}");
			} catch (Exception e) {
				// Log and forward exception
				log.LogEvent("CONN_PRTG_NANCY_HOST_EXCEPTION", e);
				throw;
			}
		}

		public void Dispose() {
			//Only dispose if host is not null
			host?.Dispose();
		}

		/// <summary>
		/// A null name or any lookup failure leaves prtgTimeZone null.
		/// </summary>
		private void LoadTimeZone(string timeZoneName) {
			//Check if the timezone name is not null and load in the right time zone
			if (timeZoneName != null) {
				try {
					prtgTimeZone =
						TimeZoneInfo.FindSystemTimeZoneById(timeZoneName);
				} catch (Exception e) when (
					e is TimeZoneNotFoundException ||
					e is InvalidTimeZoneException ||
					e is System.Security.SecurityException ||
					e is OutOfMemoryException
				) {
					log.LogEvent("CONN_PRTG_TIMEZONE_LOAD_FAILED", e, timeZoneName);
					prtgTimeZone = null;
				}
			} else {
				prtgTimeZone = null;
			}
		}
	}
}
