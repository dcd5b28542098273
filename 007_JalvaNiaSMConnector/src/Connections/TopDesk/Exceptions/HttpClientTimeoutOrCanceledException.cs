/*
 * Exception type with only a parameterless constructor, so it carries no message.
 */
namespace JalvaNia.SMConnector.Connections.TopDesk.Exceptions {
    using System;

    public class HttpClientTimeoutOrCanceledException : Exception {
        public HttpClientTimeoutOrCanceledException() { }
    }
}
