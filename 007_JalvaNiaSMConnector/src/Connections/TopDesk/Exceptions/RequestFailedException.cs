/*
 * Root of the request-failure chain; InvalidRequestException and InvalidCredentialsException both
 * derive from it.
 */
namespace JalvaNia.SMConnector.Connections.TopDesk.Exceptions {
    using System;

    public class RequestFailedException : SystemException {
        public RequestFailedException(string message) : base(message) { }
    }
}
