/*
 * Stages of a record; Connection picks each record's handler by this value.
 */
using JalvaNia.SMConnector.Core.Connector;
using JalvaNia.SMConnector.Core;

namespace JalvaNia.SMConnector.Core.DataClasses
{
    public enum TransferState
    {
        New,
        Handling,
        HandlingAck,
        Done,
        Canceled
    }
}
