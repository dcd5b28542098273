/*
 * Wraps a failed sensor notification; the receiver answers it with HTTP 400.
 */
using System;

namespace JalvaNia.SMConnector.Connections.Prtg.Exceptions {
	public class NotificationHandlingException : Exception {
		public NotificationHandlingException(string message, Exception e) : base(message, e) { }
	}
}
