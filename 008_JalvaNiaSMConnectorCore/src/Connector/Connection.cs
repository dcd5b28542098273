using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using JalvaNia.SMConnector.Core.Exceptions;
using JalvaNia.SMConnector.Core.DataClasses;

namespace JalvaNia.SMConnector.Core.Connector
{
    /// <summary>
    /// Base for an endpoint that observes a Link and reacts to records by their TransferState;
    /// subclasses supply one handler per state.
    /// </summary>
    public abstract class Connection : IObserver<Message>, IDisposable
    {
        private Link link;
        protected string id;
        private readonly int interval;
        private IDisposable subscription;
        private Timer pollingTimer = null;

        protected abstract void HandleHandlingAckRecord(Record record);
        protected abstract void HandleNewRecord(Record record);
        protected abstract void HandleHandlingRecord(Record record);
        protected abstract void HandleDoneRecord(Record record);
        protected abstract void HandleCanceledRecord(Record record);

        /// <summary>
        /// The polling timer is created unscheduled, so nothing polls until StartPolling is called.
        /// </summary>
        protected Connection(int interval, string id = "9999")
        {
            this.interval = interval;
            this.id = id;
            this.pollingTimer = new Timer(StartPollingTasks);
        }

        ~Connection()
        {
            LogWrapper.Instance.Log.LogDebugMessage($"Destructor invoked");
        }


        /// <summary>
        /// Starts polling
        /// This method schedules the polling timer, which calls the Poll method regularly
        /// </summary>
        public void StartPolling()
        {
            // A zero or negative interval disables polling entirely; StartPollingTasks would
            // otherwise reschedule at that interval forever.
            if (interval <= 0)
                return;

            this.pollingTimer?.ScheduleNextTick(TimeSpan.FromSeconds(interval));
            LogWrapper.Instance.Log.LogDebugMessage($"Polling started for connection with id {id}");
        }

        /// <summary>
        /// Stops the polling
        /// </summary>
        public void StopPolling()
        {
            // StopPolling leaves the field set after disposal, so a later StartPolling calls into
            // a disposed timer.
            if (this.pollingTimer == null) return;
            
            this.pollingTimer.Stop();
            this.pollingTimer.Dispose();
            LogWrapper.Instance.Log.LogDebugMessage($"Polling stopped for connection with id {id}");
        }
        
        /// <summary>
        /// Subscribe the connection to a link, giving it access to the records
        /// The connection has to be subscribed to the link in order to get messages from the link
        /// </summary>
        /// <param name="subscribableLink">The link to subscribe the connection to</param> 
        public void Subscribe(Link subscribableLink)
        {
            if (subscribableLink == null) 
                throw new ArgumentException("Argument must not be null");
            // A second subscription is ignored even for a different link, so a connection only
            // ever belongs to its first link.
            if (subscription != null) // if already subscribed, do nothing
            {
                LogWrapper.Instance.Log.LogDebugMessage($"Connection is already linked, return");
                return;
            } 
            
            // Subscribing first makes the link create this connection's empty record list before
            // CheckLink walks the records.
            subscription = subscribableLink.Subscribe(this); // subscribes the connection to the link, let link create subscription
            Link = subscribableLink; // save the link for later use
            // Replays every record already on the link so a late subscriber catches up; each goes
            // through the same state dispatch as live messages.
            CheckLink();
        }

        /// <summary>
        /// Unsubscribe from a link
        /// The connection will no longer handle messages from the subscribed link
        /// </summary>
        public virtual void Unsubscribe()
        {
            LogWrapper.Instance.Log.LogDebugMessage($"Unsubscribe invoked for connection with id {id}");
            // The subscription is cleared, so a later Subscribe joins a link again.
            subscription?.Dispose();
            subscription = null;
        }

        /// <summary>
        /// Method that is called when the link notifies the connection of a new change
        /// reads the current state and triggers connection handling methods
        /// </summary>
        /// <param name="message">Message from link with a record for handling</param>
        public virtual void OnNext(Message message)
        {
            // Runs on the thread of whoever called Add or NotifyObservers on the link.
            HandleRecord(message.Record);
        }

        /// <summary>
        /// Method called when the link is cancelled
        /// </summary>
        public virtual void OnCompleted()
        {
            // Throws, so a link that completes its observers will raise here.
            throw new NotImplementedException();
        }

        /// <summary>
        /// Method called when the link throws an exception
        /// </summary>
        /// <param name="exception">Exception thrown by the link</param>
        public virtual void OnError(Exception exception)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The Link
        /// </summary>
        protected Link Link
        {
            get => link;
            set => link = value;
        }

        /// <summary>
        /// Dispose method of the connection
        /// Invokes the disposal of the connection
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Walks the records of all connections, not only this one, so a connection also sees
        /// records created by others.
        /// </summary>
        protected virtual void CheckLink()
        {
            ConcurrentDictionary<Connection, List<Record>> rs;
            try
            {
                rs = Link.Records;
            }
            catch (NullReferenceException)
            {
                // A null Link means no subscription yet and nothing to replay.
                return;
            }
            foreach (var r in rs.Keys)
            {
                foreach (var record in rs[r])
                {
                    HandleRecord(record);
                }
            }
        }

        protected virtual void Poll()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Dispose method for the connection
        /// Stops polling and unsubscribes from the link when disposing
        /// </summary>
        /// <param name="disposing">Identifies if dispose is allowed</param>
        protected virtual void Dispose(bool disposing)
        {
            LogWrapper.Instance.Log.LogDebugMessage($"Dispose called for connection {id} within link {Link?.Id}");
            if (disposing) // disposal allowed
            {
                LogWrapper.Instance.Log.LogDebugMessage($"Dispose is allowed, stop polling and unsubscribe from link");
                // Polling stops before unsubscribing so a running tick does not act after the
                // connection has left the link.
                StopPolling(); // polling is stopped
                Unsubscribe();
            }
        }

        protected void AddAlertToLink(Alert alert)
        {
            Record r = new Record(alert, this);
            LogWrapper.Instance.Log.LogDebugMessage($"Record {r.Id} of alert {alert.AlertId} will be added to the link");
            // Link is set only by Subscribe; calling this before subscribing throws a
            // NullReferenceException.
            Link.Add(r); // add the record to the link

        }

        /// <summary>
        /// Checks the current record state and handles the record accordingly
        /// </summary>
        /// <param name="record">The record to handle</param>
        private void HandleRecord(Record record)
        {
            // The lock serialises handling of one record across connections and the timer, since
            // each may dispatch it at once.
            lock (record) // this record instance is locked until handling is done
            {
                try
                {
                    switch (record.State)
                    {
                        case TransferState.New: HandleNewRecord(record); break;
                        case TransferState.Handling: HandleHandlingRecord(record); break;
                        case TransferState.HandlingAck: HandleHandlingAckRecord(record); break;
                        case TransferState.Done: HandleDoneRecord(record); break;
                        case TransferState.Canceled: HandleCanceledRecord(record); break;
                    }
                }
                catch (Exception ex)
                {
                    // An exception while handling a canceled record is swallowed so cancellation
                    // does not notify again and loop.
                    if (record.State == TransferState.Canceled)
                    {
                        LogWrapper.Instance.Log.LogEvent("CONN_EXCEPTION", ex, record.Id, "The record already contains a cancelled state, ignore exception.");
                        return;
                    }
                    
                    LogWrapper.Instance.Log.LogEvent("CONN_EXCEPTION", ex, record.Id, $"Current record state '{record.State}', the record will be cancelled.");

                    // Any other handler failure cancels the record and broadcasts it, so every
                    // observer, this one included, gets it in Canceled state.
                    record.State = TransferState.Canceled;
                    link.NotifyObservers(record);
                }
            }
        }

        
        /// <summary>
        /// async void timer callback: exceptions must be caught here or they would end the process.
        /// </summary>
        private async void StartPollingTasks(object source)
        {
            try
            {
                await Task.Factory.StartNew(Poll);
            }
            catch (Exception e)
            {
                LogWrapper.Instance.Log.LogDebugMessage($"Exception during polling, {e}");
            }
            finally
            {
                // Rescheduled only after Poll ends, so ticks never overlap; the next tick starts
                // one interval after the previous one finishes.
                this.pollingTimer?.ScheduleNextTick(TimeSpan.FromSeconds(interval));
            }
        }
        
    }
}
