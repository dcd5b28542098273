/*
 * Passes a message and an inner exception to the base Exception.
 */
using System;

namespace JalvaNia.SMConnector.Connections.AzureMonitor.Exceptions
{
	public class GetAlertsException : Exception
	{
		public GetAlertsException(string message, Exception innerException) : base(message, innerException) { }
	}
}
