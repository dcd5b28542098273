/*
 * ArgumentException subtype; Reference's string constructor throws it for an unknown type name.
 */
namespace JalvaNia.SMConnector.Connections.TopDesk.Exceptions
{
    using System;

    public class InvalidJsonException : ArgumentException
    {
        public InvalidJsonException(string message) : base(message) { }
    }
}
