/*
 * A fixed set of sort-field choices for alert queries; the private constructor blocks any other
 * value, and Value holds the field name as text.
 */
using System;

namespace JalvaNia.SMConnector.Connections.AzureMonitor.API
{
	public sealed class AlertsSortByField
	{
		private AlertsSortByField(String value)
		{
			Value = value;
		}

		public String Value { get; private set; }
		public static readonly AlertsSortByField LastModifiedTime = new AlertsSortByField("lastModifiedDateTime");
		public static readonly AlertsSortByField Severity = new AlertsSortByField("severity");
		public static readonly AlertsSortByField StartDateTime = new AlertsSortByField("startDateTime");
	}
}
