using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using JalvaNia.Common.Logging;
using JalvaNia.SMConnector.Connections.AzureMonitor.API;
using JalvaNia.SMConnector.Connections.AzureMonitor.API.ApiResults;
using JalvaNia.SMConnector.Connections.Common;
using JalvaNia.SMConnector.Connections.Common.API;
using JalvaNia.SMConnector.Connections.Common.Exceptions;
using JalvaNia.SMConnector.Core;
using CoreExceptions = JalvaNia.SMConnector.Connections.AzureMonitor.Exceptions;
using JalvaNia.SMConnector.Core.DataClasses;

namespace JalvaNia.SMConnector.Connections.AzureMonitor
{
	/// <summary>
	/// Polls each subscription for new and changed alerts and sends state changes back, trying
	/// subscriptions in order.
	/// </summary>
	public class AzureMonitorConnectionHandler : IAzureMonitorConnectionHandler, IDisposable
	{
		private readonly IAPIHandler apiHandler;
		private readonly Log log;

		private List<AzureSubscription> subscriptions;

		private IDateTimeProvider dateTimeProvider;

		/// <summary>
		/// Constructor for the handler
		/// </summary>
		/// <param name="apiHandler">The handler that will execute the API calls</param>
		/// <param name="subscriptions">List of subscriptions to observe by this connection</param>
		/// <param name="dateTimeProvider">DateTimeProvider to make different uses for DateTime possible</param>
		public AzureMonitorConnectionHandler(IAPIHandler apiHandler, List<AzureSubscription> subscriptions, IDateTimeProvider dateTimeProvider)
		{
			this.apiHandler = apiHandler;
			this.dateTimeProvider = dateTimeProvider;
			this.subscriptions = subscriptions;
			//Update LastModifiedAlertDateTime and LastPoll of all subscriptions to the current time, so alerts from before the start are not sent
			foreach (var subscription in this.subscriptions)
			{
				// Both timestamps start at construction time, so the first poll only covers alerts
				// after startup; each poll then moves LastModifiedAlertDateTime to the newest
				// modification it saw.
				subscription.LastModifiedAlertDateTime = dateTimeProvider.Now;
				subscription.LastPoll = dateTimeProvider.Now;
			}
			log = LogWrapper.Instance.Log;
			log.LogEvent("CONN_AZUREMONITOR_STARTED", null, string.Join(", ", this.subscriptions));
		}

		/// <summary>
		/// Change the state of the alert
		/// </summary>
		/// <param name="alertId">Alert's Id</param>
		/// <param name="newState">New state of the alert</param>
		/// <returns> Returns true if update was successfull, otherwise returns false</returns>
		public bool ChangeAlertState(string alertId, AlertState newState)
		{
			// The alert's subscription is not known here, so each one is tried in turn; the first
			// call that does not throw wins.
			foreach (var subscription in subscriptions)
			{
				var getCall = new AlertChangeStateCall
				{
					AlertId = alertId,
					NewState = newState,
					SubscriptionId = subscription.Guid
				};

				// Blocking on Result wraps failures in AggregateException, which is why the filter
				// checks InnerException.
				try
				{
					//If execution succeeds, return true
					_ = apiHandler.ExecuteAsync(getCall).Result;
					return true;
				}
				//If execution fails, log as debug and try the next subscription
				catch (AggregateException aggrE) when (aggrE.InnerException is APIAuthenticationException || aggrE.InnerException is APIExecuteException)
				{
					log.LogDebugMessage($"AzureSubscription with id {subscription.Guid} can't update alert with id {alertId}");
				}
			}

			//If the alert could not be updated for any of the subscriptions, log it
			log.LogEvent("CONN_AZUREMONITOR_NO_SUBSCRIPTION_HAS_ALERT", null, alertId, string.Join(", ", subscriptions));
			return false;
		}

		public void Dispose()
		{
		}

		/// <summary>
		/// Polls for new and updated alerts
		/// </summary>
		/// <returns>Returns a list of alerts</returns>
		public IEnumerable<Alert> GetAlerts()
		{
			// Taken once so every subscription's window ends at the same instant and becomes its
			// next LastPoll.
			var pollStart = dateTimeProvider.Now;
			var alerts = new List<Alert>();
			
			foreach (var subscription in subscriptions)
			{
				try
				{
					alerts.AddRange(GetAlertsOfSubscription(subscription, pollStart));
					// Only a poll that succeeded moves the window, so a failed one is fetched again.
					subscription.LastPoll = pollStart;
				}
				//If the API authentication fails, log it
				catch (AggregateException aggrE) when (aggrE.InnerException is APIAuthenticationException apiAuthEx)
				{
					log.LogEvent("CONN_AZUREMONITOR_API_AUTHENTICATION_ERROR", apiAuthEx, subscription.Guid, apiAuthEx.Call);
				}
				//If the execution of the API fails, log this
				catch (AggregateException aggrE) when (aggrE.InnerException is APIExecuteException apiE)
				{
					log.LogEvent("CONN_AZUREMONITOR_APIHANDLER_EXECUTE_ERROR", apiE, subscription.Guid, apiE.Call);
				}
				//If the uri to make the API call is invalid, log this
				catch (AggregateException aggrE) when (aggrE.InnerException is JalvaNia.SMConnector.Connections.Common.Exceptions.InvalidUriException invUriE)
				{
					log.LogEvent("CONN_AZUREMONITOR_INVALID_URI", invUriE, invUriE.Message, subscription.Guid, invUriE.Call);
				}
			}
			return alerts;
		}

		/// <summary>
		/// Gets all the alerts that are new since LastPoll
		/// </summary>
		/// <param name="azureSubscription">Azure subscription information</param>
		/// <param name="end">End time of new alerts</param>
		/// <returns> Returns a list of alerts</returns>
		public IEnumerable<Alert> GetNewAlertsOfSubscription(AzureSubscription azureSubscription, DateTime end)
		{
			var alerts = new List<Alert>();
			// Window is LastPoll to end in UTC, for example
			// 2020-01-01T10:00:00Z/2020-01-01T10:05:00Z, so consecutive polls line up end to
			// start.
			var getAllCall = new AlertGetAllCall
			{
				CustomTimeRange = $"{azureSubscription.LastPoll.ToUniversalTime():yyyy-MM-ddTHH:mm:ssZ}" + $"/{end.ToUniversalTime():yyyy-MM-ddTHH:mm:ssZ}",
				SubscriptionId = azureSubscription.Guid,
				Parameters = azureSubscription.FilterParameters,
				SortByField = AlertsSortByField.StartDateTime,
				IncludeContext = azureSubscription.IncludeContext
			};

			
			// Runs at least once and follows continuation tokens until the service returns none.
			do
			{
				getAllCall.CToken = PerformCall(getAllCall, azureSubscription.Guid, out var receivedAlerts);
				//Add new alerts to the list of alerts
				alerts.AddRange(receivedAlerts);
			}
			//do while CToken is not empty
			while (!string.IsNullOrEmpty(getAllCall.CToken));

			return alerts;
		}

		/// <summary>
		/// Converts an API result to an alert
		/// </summary>
		/// <param name="apiAlert">The incoming result from the API</param>
		/// <returns> Returns the converted alert </returns>
		private static Alert ConvertResultToAlert(AlertAPIResult apiAlert)
		{
			var context = ConvertApiResultToXml(apiAlert);

			var essentials = apiAlert.Properties.EssentialsApiResult;

			//Get id from the last segment of the resource id
			var alertId = apiAlert.Id.Substring(apiAlert.Id.LastIndexOf('/') + 1);

			//Convert AlertApiResult to Alert object
			return new Alert
			{
				AlertId = alertId,
				CreationDate = DateTime.Parse(essentials.StartDateTime),
				Name = apiAlert.Name,
				Severity = ConvertSeverity(essentials.Severity),
				Source = essentials.TargetResourceName,
				Path = essentials.TargetResource,
				Context = context
			};
		}

		/// <summary>
		/// Converts a apiResult to an XmlDocument for the context of Alert object 
		/// </summary>
		/// <param name="apiAlert">The incoming api result from the API</param>
		/// <returns> Returns converted context of an alert as an XmlDoc </returns>
		private static XmlDocument ConvertApiResultToXml(AlertAPIResult apiAlert)
		{
			var doc = new XmlDocument();
			var serializer = new XmlSerializer(typeof(AlertAPIResult));

			// The stream is rewound after serializing so Load reads from the start;
			// IsAlertOlderThanLastModifiedAlert later reads the element path
			// Alert/Properties/Essentials/LastModifiedDateTime from this document.
			using (var ms = new MemoryStream())
			{
				serializer.Serialize(ms, apiAlert);
				ms.Flush();
				ms.Seek(0, SeekOrigin.Begin);
				doc.Load(ms);
			}
			return doc;
		}

		/// <summary>
		/// Converts a string to a severity object
		/// </summary>
		/// <param name="severity">A string representation of a severity level</param>
		/// <returns> Returns the converted severity </returns>
		private static Severity ConvertSeverity(string severity)
		{
			// Unknown and null values also fall through to Sev2.
			switch (severity)
			{
				//Severity deviates between azure and the connector so a conversion needs to be done
				//Azure Sev0,Sev1 == Sev0
				case "Sev0":
				case "Sev1":
					return Severity.CRITICAL;
				//Azure Sev2,Sev3 == Sev1
				case "Sev2":
				case "Sev3":
					return Severity.WARNING;
				//Azure Sev4 == Sev2
				default:
					return Severity.INFORMATIONAL;
			}
		}

		/// <summary>
		/// Gets the CToken from the api result of an API call
		/// </summary>
		/// <param name="apiResult">The incoming result from an API call</param>
		/// <returns> Returns the CToken for a new API call </returns>
		private static string GetCTokenFromApiResult(AlertCollectionApiResult apiResult)
		{
			string cToken = null;
			//If NextLink is not set then the apiResult does not contain a CToken and return null
			if (string.IsNullOrEmpty(apiResult.NextLink))
			{
				return cToken;
			}

			try
			{
				//Get the CToken value by removing everything up until ctoken and then splitting around = and taking the value from it
				cToken = apiResult.NextLink.Substring(apiResult.NextLink.LastIndexOf("ctoken=")).Split('=')[1];
			}
			//If NextLink does not contain ctoken element or does not have a value, treat it as no CToken present
			catch (Exception e) when (e is IndexOutOfRangeException || e is ArgumentOutOfRangeException)
			{ }

			return cToken;
		}

		/// <summary>
		/// Gets all alerts for an Azure subscription starting from the lastPoll of the azureSubscription
		/// </summary>
		/// <param name="azureSubscription">Azure subscription object</param>
		/// <param name="end">The end time of new alerts</param>
		/// <returns>Returns a list of all the alerts of the subscription</returns>
		private IEnumerable<Alert> GetAlertsOfSubscription(AzureSubscription azureSubscription, DateTime end)
		{
			var alerts = new List<Alert>();

			//Get new alerts
			var newAlerts = GetNewAlertsOfSubscription(azureSubscription, end).ToList();
			//Get updated alerts. Alerts that have not already been observed in the new alerts list
			var updatedAlerts = GetUpdatedAlertsOfSubscription(azureSubscription, newAlerts).ToList();

			//Add all observed alerts to alerts list
			alerts.AddRange(newAlerts);
			alerts.AddRange(updatedAlerts);

			return alerts;
		}

		/// <summary>
		/// Gets all alerts that are updated for an Azure Subscription starting from the lastmodifiedAlert of the azureSubscription until the last poll, unless already observed in the list of new alerts
		/// The newAlerts list is used to prevent duplicates
		/// </summary>
		/// <param name="azureSubscription"> Azure subscription object</param>
		/// <param name="newAlerts"> List of all the new alerts to perform a first filter on</param>
		/// <returns></returns>
		private IEnumerable<Alert> GetUpdatedAlertsOfSubscription(AzureSubscription azureSubscription, List<Alert> newAlerts)
		{
			var filteredAlerts = new List<Alert>();
			// Sorted by last modified time, newest first, so paging can stop at the first alert
			// not newer than the subscription's LastModifiedAlertDateTime.
			var updatedAlerts = new AlertGetAllCall
			{
				SubscriptionId = azureSubscription.Guid,
				Parameters = azureSubscription.FilterParameters,
				TimeRange = "30d",
				SortByField = AlertsSortByField.LastModifiedTime,
				IncludeContext = azureSubscription.IncludeContext
			};

			//True if need to keep on polling for alerts, False if all alerts after lastPoll have been observed
			bool keepPolling = false;
			Alert newestAlert = null;
			// Stops when tokens run out or a page reached an already seen modification time.
			do
			{
				updatedAlerts.CToken = PerformCall(updatedAlerts, azureSubscription.Guid, out var receivedAlerts);
				newestAlert = newestAlert ?? receivedAlerts.FirstOrDefault();

				keepPolling = AllUpdatedAlertsAfterLastPoll(receivedAlerts, newAlerts, azureSubscription.Guid, out var updatedAlertsAfterLastPoll);
				//Add all filtered alerts to list of filtered alerts for this poll
				filteredAlerts.AddRange(updatedAlertsAfterLastPoll);
			}
			//do while CToken is not empty & there are still alerts modified after lastPoll
			while (!string.IsNullOrEmpty(updatedAlerts.CToken) && keepPolling);

			// The first alert is the newest modification, which the next poll has already seen.
			if (DateTime.TryParse(newestAlert?.Context["Alert"]?["Properties"]?["Essentials"]?["LastModifiedDateTime"]?.InnerText, out var lastModified)
				&& lastModified > azureSubscription.LastModifiedAlertDateTime)
			{
				azureSubscription.LastModifiedAlertDateTime = lastModified;
			}

			return filteredAlerts;
		}

		/// <summary>
		/// Performs the API call and converts the result to alerts
		/// </summary>
		/// <param name="call">API call to perform</param>
		/// <param name="subscriptionId">Azure subscription Id</param>
		/// <param name="receivedAlerts">List of converted alerts</param>
		/// <returns>Returns string with CToken for next API call if needed</returns>
		private string PerformCall(IAPICall call, string subscriptionId, out List<Alert> receivedAlerts)
		{
			receivedAlerts = new List<Alert>();

			//Execute the call and parse it to an APIAlert result
			var apiResult = apiHandler.ExecuteAsync(call).Result as AlertCollectionApiResult;

			foreach (var apiAlert in apiResult.Value)
			{
				try
				{
					receivedAlerts.Add(ConvertResultToAlert(apiAlert));
				}
				//If the conversion fails, log this as error
				catch (Exception e) when (e is InvalidOperationException || e is IOException || e is XmlException)
				{
					log.LogEvent("CONN_AZUREMONITOR_APIHANDLER_EXECUTE_ERROR", e, call, subscriptionId);
				}
			}
			return GetCTokenFromApiResult(apiResult);
		}

		/// <summary>
		/// Filters all new alerts from a list of alerts. If no new alerts were received, return true
		/// </summary>
		/// <param name="updatedAlerts">List of observed alerts</param>
		/// <param name="newAlerts">List of new alerts</param>
		/// <param name="subscriptionId">Azure subscription Id</param>
		/// <param name="filteredAlerts">List of filtered alerts (out)</param>
		/// <returns>Returns false if alerts of subscription are all updated, if new alerts were found, return true</returns>
		private bool AllUpdatedAlertsAfterLastPoll(IEnumerable<Alert> updatedAlerts, List<Alert> newAlerts, string subscriptionId, out List<Alert> filteredAlerts)
		{
			//If no new alerts were received, return true
			var keepPolling = true;
			filteredAlerts = new List<Alert>();

			foreach (var alert in updatedAlerts)
			{
				// A new AlertComparer is made for every alert; matching is by AlertId only.
				if (newAlerts.Contains(alert, new AlertComparer()))
				{
					log.LogDebugMessage($"Alert with id {alert.AlertId} was already in the list of new alerts: ignore this alert");
					continue;
				}

				if (IsAlertOlderThanLastModifiedAlert(alert, subscriptionId))
				{
					log.LogDebugMessage($"Alert with id {alert.AlertId} was longer ago than our previously lastModifiedAlert: ignore this alerts and all older alerts");
					keepPolling = false;
					// Later alerts on the page are older, given the sort order, so the rest are
					// skipped.
					break;
				}

				log.LogDebugMessage($"Alert with id {alert.AlertId} will be added to the updatedAlerts");
				// Marks the alert so downstream handling treats it as a change, not a creation.
				alert.IsUpdate = true;
				filteredAlerts.Add(alert);
			}
			return keepPolling;
		}


		/// <summary>
		/// Filters alerts that are modified before or on the same time as the last modified alert of the subscription
		/// </summary>
		/// <param name="alert">Updated alert that is being processed</param>
		/// <param name="subscriptionId">Azure Subscription Id</param>
		/// <returns>Returns true if alert is older than already observed modified alert</returns>
		private bool IsAlertOlderThanLastModifiedAlert(Alert alert, string subscriptionId)
		{
			try
			{
				var lastModifiedAlertDateTime = DateTime.Parse(alert.Context["Alert"]["Properties"]["Essentials"]["LastModifiedDateTime"].InnerText);

				// Throws NullReferenceException if no subscription has this id, which the first
				// catch treats as missing data.
				var subscriptionLastModifiedAlertDateTime = subscriptions.Find(p => p.Guid == subscriptionId)
					.LastModifiedAlertDateTime;

				log.LogDebugMessage($"Checking whether alert with id {alert.AlertId} should be updated. " +
					$"Alert lastModifiedDateTime: {lastModifiedAlertDateTime}" +
					$"AzureSubscription lastModifiedAlertDateTime: {subscriptionLastModifiedAlertDateTime}");
				// Equal times count as already seen, so an alert changed at exactly the stored
				// instant is not sent again.
				return lastModifiedAlertDateTime <= subscriptionLastModifiedAlertDateTime;
			}
			//If alert has no lastModifiedDateTime, log as debug because it could mean that an alert has no lastModifiedDateTime
			catch (Exception e) when (e is FormatException || e is ArgumentNullException || e is NullReferenceException)
			{
				log.LogDebugMessage($"Alert with id {alert.AlertId} did not have a lastModifiedDateTime");
			}
			//If this is the first time this alert is updated, add it to updated alerts
			catch (KeyNotFoundException)
			{
				log.LogDebugMessage($"AzureSubscription {subscriptionId} did not have a previously updated alert");
			}
			//Not older, so the alert is added and polling goes on
			return false;
		}
	}
}
