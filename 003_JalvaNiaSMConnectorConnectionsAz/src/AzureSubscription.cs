/*
 * Per-subscription polling state: LastPoll starts the next new-alert time window, and
 * LastModifiedAlertDateTime marks where updated alerts stop counting; ToString returns Guid for
 * logs.
 */
using System;
using System.Collections.Generic;

namespace JalvaNia.SMConnector.Connections.AzureMonitor
{
	public class AzureSubscription
	{
		public string Guid { get; set;}
		public DateTime LastPoll { get; set; }
		public DateTime LastModifiedAlertDateTime { get; set; }
		public Dictionary<string, string> FilterParameters { get; set; }
		public bool IncludeContext { get; set; }

		public override string ToString()
		{
			return Guid;
		}
	}
}
