/*
 * Filled by the mapping step; its State is then parsed as an AlertState.
 */
namespace JalvaNia.SMConnector.Connections.AzureMonitor
{
	public class AzureMonitorAlert
	{
		public string State { get; set; }
	}
}
