using System;
using JalvaNia.SMConnector.Core.Connector;

namespace JalvaNia.SMConnector.Core.DataClasses
{
    /// <summary>
    /// This class represents the data type Record, wrapping an Alert together with its creator and transfer state.
    /// </summary>
    public sealed class Record
    {
        public Record(Alert alert, Connection connection)
        {
            Alert = alert;
            Creator = connection;
            // Each record gets a fresh Id, so two records built from the same alert are still told
            // apart.
            Id = Guid.NewGuid();
            State = TransferState.New;
        }

        /// <summary>
        /// The component that created the Record.
        /// </summary>
        public Connection Creator { get; set; }

        /// <summary>
        /// The current state the Record.
        /// </summary>
        public TransferState State
        {
            get => state;
            // Every state change is logged with the record Id, so a record's transfer can be
            // traced.
            set
            {
                state = value;
                LogWrapper.Instance.Log.LogDebugMessage(string.Format("Record {0} updated to state {1}", Id, state));
            }
        }

        /// <summary>
        /// The data contained in the Record.
        /// </summary>
        public Alert Alert { get; set; }

        /// <summary>
        /// The id used to track and reference a unique Record.
        /// </summary>
        public Guid Id { get; set; }

        private TransferState state;
    }
}
