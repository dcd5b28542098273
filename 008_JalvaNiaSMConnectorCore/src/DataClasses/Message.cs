namespace JalvaNia.SMConnector.Core.DataClasses
{
    /// <summary>
    /// This class represents a Message sent through the framework, it can be used to wrap a record in certain type.
    /// </summary>
    public class Message
    {
        /// <summary>
        /// Read-only, so the wrapped record stays the same for the message's lifetime.
        /// </summary>
        public Record Record { get; }

        public Message(Record record)
        {
            Record = record;
        }
    }
}
