/*
 * Exception types for API failures. The authentication, execution and invalid-URI errors keep the
 * IAPICall involved in a public Call field, so a handler can inspect the request that failed.
 * Parse errors carry only a message and an optional cause.
 */
using System;

namespace JalvaNia.SMConnector.Connections.Common.Exceptions
{
    using JalvaNia.SMConnector.Connections.Common.API;

    public class APIAuthenticationException : Exception
    {
        public IAPICall Call;

        public APIAuthenticationException(string message, Exception e, IAPICall call) : base(message, e) 
        {
            this.Call = call;
        }

        public APIAuthenticationException(string message, IAPICall call) : base(message)
        {
            this.Call = call;
        }
    }

    public class APIExecuteException : Exception
    {
        public IAPICall Call;

        public APIExecuteException(string message, Exception e, IAPICall call) : base(message, e)
        {
            this.Call = call;
        }
    }

    public class APIParseException : Exception
    {
        public APIParseException(string message, Exception e) : base(message, e) { }

        public APIParseException(string message) : base(message) { }
    }

    public class InvalidUriException : Exception
    {
        public IAPICall Call;

        /// <summary>
        /// The path string becomes the exception's Message, and the inner exception holds the
        /// underlying failure.
        /// </summary>
        public InvalidUriException(string path, Exception innerException, IAPICall call) : base(path, innerException)
        {
            this.Call = call;
        }
    }
}
