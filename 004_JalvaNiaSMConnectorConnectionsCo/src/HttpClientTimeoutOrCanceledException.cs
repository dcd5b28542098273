/*
 * Carries no message or data; only its type distinguishes it.
 */
using System;

namespace JalvaNia.SMConnector.Connections.Common
{
    public class HttpClientTimeoutOrCanceledException : Exception
    {
        public HttpClientTimeoutOrCanceledException()
        {
        }
    }
}
