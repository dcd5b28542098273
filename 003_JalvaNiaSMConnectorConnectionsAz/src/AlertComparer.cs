using System.Collections.Generic;
using JalvaNia.SMConnector.Core.DataClasses;

namespace JalvaNia.SMConnector.Connections.AzureMonitor
{
	/// <summary>
	/// Treats alerts as equal when their AlertId matches, so the same alert seen in the new and
	/// updated queries is dropped once.
	/// </summary>
	public class AlertComparer : IEqualityComparer<Alert>
	{
		/// <summary>
		/// Compares two alerts
		/// </summary>
		/// <param name="x">The first alert</param>
		/// <param name="y">The second alert</param>
		/// <returns> Returns true if equal, otherwise false </returns>
		public bool Equals(Alert x, Alert y)
		{
			//Check whether the compared objects reference the same data.
			if (ReferenceEquals(x, y))
				return true;

			//Check whether any of the compared objects is null.
			if (x is null || y is null)
				return false;

			//Check whether the ids are equal.
			return x.AlertId == y.AlertId;
		}

		/// <summary>
		/// Calculates an hashCode for an alert
		/// </summary>
		/// <param name="alert">The alert for which the hashCode needs to be calculated</param>
		/// <returns> Returns the calculated hashcode </returns>
		public int GetHashCode(Alert alert)
		{
			//Calculate the hashcode for the object
			return alert.AlertId.GetHashCode();
		}
	}
}
