/*
 * Wraps a failure to send an API call or to convert its response.
 */
using System;

namespace JalvaNia.SMConnector.Connections.Prtg.Exceptions {
	public class APIExecuteException : Exception {
		public APIExecuteException(string message, Exception e) : base (message, e) { }
	}
}
