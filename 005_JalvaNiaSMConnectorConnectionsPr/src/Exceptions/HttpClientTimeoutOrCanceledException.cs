using System;

namespace JalvaNia.SMConnector.Connections.Prtg.Exceptions {
	
	/// <summary>
	/// This exception is thrown when a timeout occurs in the HttpClient class.
	/// </summary>
	public class HttpClientTimeoutOrCanceledException : Exception {
		/// <summary>
		/// It has no message or inner exception; PrtgAPIHandler wraps it in APIExecuteException.
		/// </summary>
		public HttpClientTimeoutOrCanceledException() { }
	}
}
