/*
 * SystemException subtype that Reference throws when a tag falls outside its allowed list.
 */
namespace JalvaNia.SMConnector.Connections.TopDesk.Exceptions {
    using System;

    public class ReferenceTypeNotAllowedException : SystemException {
        public ReferenceTypeNotAllowedException(string message) : base(message) { }
    }
}
