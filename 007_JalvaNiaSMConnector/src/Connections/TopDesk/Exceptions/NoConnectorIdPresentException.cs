/*
 * ArgumentException subtype that passes its message to the base and adds nothing else.
 */
namespace JalvaNia.SMConnector.Connections.TopDesk.Exceptions
{
    using System;

    public class NoConnectorIdPresentException : ArgumentException
    {
        public NoConnectorIdPresentException(string message) : base(message)
        {
        }
    }
}
