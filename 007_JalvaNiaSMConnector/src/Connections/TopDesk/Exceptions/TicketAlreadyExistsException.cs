/*
 * Carries the id given at construction in a readonly field, so a handler can read it next to the
 * message.
 */
namespace JalvaNia.SMConnector.Connections.TopDesk.Exceptions
{
    using System;

    public class TicketAlreadyExistsException : SystemException
    {
        public readonly string CreatedTicketId;

        public TicketAlreadyExistsException(string message, string id) : base(message)
        {
            CreatedTicketId = id;
        }
    }
}
