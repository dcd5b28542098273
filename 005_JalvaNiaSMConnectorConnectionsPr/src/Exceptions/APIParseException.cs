/*
 * Signals an API response that could not be converted, with or without an inner cause.
 */
using System;

namespace JalvaNia.SMConnector.Connections.Prtg.Exceptions {
	public class APIParseException : Exception {
		public APIParseException(string message, Exception e) : base(message, e) { }

		public APIParseException(string message) : base(message) {
			
		}
	}
}
