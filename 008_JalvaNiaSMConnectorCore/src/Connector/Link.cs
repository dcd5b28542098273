using System;
using System.Linq;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using JalvaNia.SMConnector.Core.Exceptions;
using System.Collections.Generic;
using JalvaNia.SMConnector.Core.DataClasses.Mapping;
using JalvaNia.SMConnector.Core.DataClasses;
using System.Collections.Concurrent;

namespace JalvaNia.SMConnector.Core.Connector
{
    /// <summary>
    /// Shared hub: keeps per-connection record lists, broadcasts record messages to subscribers,
    /// and holds field mappings keyed by connector id.
    /// </summary>
    public sealed class Link : IDisposable, IObservable<Message>
    {
        protected int id;
        private readonly string mappingFilePath;
        private List<IObserver<Message>> observers;
        private FileSystemWatcher mappingFileWatcher;

        private Dictionary<string, Mappings<object>> mappingsDictionary;

        public Link(string mappingFilePath, int id = 9999)
        {
            this.id = id;
            this.mappingFilePath = mappingFilePath;

            LogWrapper.Instance.Log.LogDebugMessage($"Creating link with id '{this.id}' and mapping path '{this.mappingFilePath}'");
            // The watcher is set up before the first load so an edit made during startup still
            // triggers a reload.
            mappingFileWatcher = new FileSystemWatcher
            {
                Path = Path.GetDirectoryName(this.mappingFilePath),
                Filter = Path.GetFileName(this.mappingFilePath),
                EnableRaisingEvents = true
            };

            // Changed can fire several times for one save; each event runs its own retry loop.
            mappingFileWatcher.Changed += (object source, FileSystemEventArgs eventargs)
                => TryLoadMappingFile();
            LogWrapper.Instance.Log.LogDebugMessage("File watcher created");

            // load mapping file
            mappingsDictionary = new Dictionary<string, Mappings<object>>();
            // A bad mapping file at construction throws out of the constructor, after the watcher
            // is released; there is no retry here.
            try
            {
                LoadMappingFile();
            }
            catch
            {
                mappingFileWatcher.Dispose();
                throw;
            }

            observers = new List<IObserver<Message>>();
            Records = new ConcurrentDictionary<Connection, List<Record>>();
        }

        ~Link()
        {
            LogWrapper.Instance.Log.LogDebugMessage($"Destructor invoked");
        }

        public Dictionary<string, Mappings<object>> Mappings => mappingsDictionary;

        public int Id => id;
        
        public ConcurrentDictionary<Connection, List<Record>> Records { get; }

        public void Add(Record record)
        {
            // is a connection with this id known?
            Connection conn = record.Creator;
            // Records are accepted only from connections already subscribed, since Subscribe
            // creates their list.
            if (!Records.Keys.Contains(conn))
            {
                LogWrapper.Instance.Log.LogDebugMessage("Tried to add a record for a connection that is unknown to the link");
                return;
            }

            // The per-connection List is not thread safe, so it is changed under the lock that
            // RemoveRecord takes.
            lock (Records)
            {
                Records[conn].Add(record);
            }
            LogWrapper.Instance.Log.LogDebugMessage($"Record {record.Id} added to the link");
            Message m = new Message(record);
            
            // Observers are notified synchronously, from a copy, so one that subscribes or
            // unsubscribes meanwhile does not break the loop.
            foreach (var observer in Observers())
                observer.OnNext(m);
        }

        public void AddAll(Record[] alerts)
        {
            foreach (var alert in alerts)
                Add(alert);
        }

        public void Dispose() { Dispose(true); }

        public bool RemoveRecord(Connection connection, Record record)
        {
            // Locks the dictionary object itself; Add does not take this lock, so it only orders
            // removals with each other.
            lock (Records)
            {
                try
                {
                    LogWrapper.Instance.Log.LogDebugMessage($"Removing record {record.Id} from the link");
                    return Records[connection].Remove(record);
                }
                catch (KeyNotFoundException e)
                {
                    LogWrapper.Instance.Log.LogDebugMessage($"Exception removing record {record.Id} from the link, exception: {e.Message}");
                    // KeyNotFoundException: when connection not known
                    return false;
                }
                catch (System.ArgumentOutOfRangeException e)
                {
                    LogWrapper.Instance.Log.LogDebugMessage($"Exception removing record {record.Id} from the link, exception: {e.Message}");
                    // ArgumentOutOfRangeException: index out of range
                    return false;
                }
            }
        }

        protected void Dispose(bool disposing)
        {
            LogWrapper.Instance.Log.LogDebugMessage("Dispose called, link id: " + id);
            if (disposing) // disposal allowed
            {
                LogWrapper.Instance.Log.LogDebugMessage("Dispose is allowed, continue cancel file watcher and disposal of connections");
                mappingFileWatcher?.Dispose(); // cancel possible open ref to mapping file
                // Relies on each Connection.Dispose removing itself from observers through its
                // Unsubscriber; an observer that is not a Connection is never removed and the loop
                // does not end.
                while (observers.Count > 0) // all connections are informed and can dispose
                {
                    (observers[0] as Connection)?.Dispose();
                }
            }
        }


        /// <summary>
        /// This method will handle the updated event raised by the mapping file watcher
        /// Loading is tried up to three times, each attempt after waiting 1 second.
        /// If every attempt fails, the failure is logged and the link is disposed.
        /// </summary>
        private void TryLoadMappingFile()
        {
            // Up to three attempts one second apart, which gives a writer time to release the
            // file; e.g. failures on all three wait about 3 s before disposal.
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    Thread.Sleep(1000);
                    LoadMappingFile(true);
                    return;
                }
                catch
                {
                }
            }
            
            LogWrapper.Instance.Log.LogEvent("LINK_UNLOAD_MAPPING_EXCEPTION", null, id, mappingFilePath);
            // Mappings that cannot be reloaded tear down the link and all its connections rather
            // than keep stale mappings.
            Dispose();
        }

        /// <summary>
        /// Validate and load the mapping file into the mappingsDictionary
        /// </summary>
        private void LoadMappingFile(bool changed = false)
        {
            try
            {
                // FileShare.ReadWrite lets the file open while another process still has it open
                // for writing.
                using (FileStream fileStream =
                    new FileStream(mappingFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(MappingsFile<object>));
                    var mappingFile = xmlSerializer.Deserialize(fileStream) as MappingsFile<object>;
                    // Validation runs before the lock, so an invalid file leaves the previous
                    // mappings in place.
                    if (!mappingFile.IsValid())
                        throw new MappingMalformedException("Mapping file did not pass validation");
                    lock (this)
                    {
                        // A new dictionary is built and swapped in when full; a duplicate
                        // ConnectorId throws in Add and leaves the previous mappings in place.
                        var loadedMappings = new Dictionary<string, Mappings<object>>();
                        mappingFile.MappingsList.ForEach((mappings) => { loadedMappings.Add(mappings.ConnectorId, mappings); });
                        mappingsDictionary = loadedMappings;
                        LogWrapper.Instance.Log.LogEvent("LINK_MAPPING_LOADED", null, id, mappingFilePath);
                    }
                }
            }
            catch (System.InvalidOperationException e)
            {
                // InvalidOperationException is what XmlSerializer throws on malformed XML; the
                // useful detail is in InnerException.
                LogWrapper.Instance.Log.LogEvent("LINK_MAPPING_LOAD_EXCEPTION", e, id, mappingFilePath, e.InnerException?.Message, changed);
                throw;
            }
            catch (System.Exception e)
            {
                LogWrapper.Instance.Log.LogEvent("LINK_MAPPING_LOAD_EXCEPTION", e, id, mappingFilePath, e.Message, changed);
                throw;
            }
        }

        public void NotifyObservers(Record record)
        {
            Message m = new Message(record);
            
            foreach (var observer in Observers())
                observer.OnNext(m);
        }

        private IObserver<Message>[] Observers()
        {
            lock (observers)
            {
                return observers.ToArray();
            }
        }
        
        /// <summary>
        /// Subscribes an observer to the link
        /// If the observer is already subscribed, this method does nothing and returns a new Unsubscriber
        /// Otherwise the observer is added to the link and its record list is reset
        /// </summary>
        /// <param name="observer">The observer to subscribe</param>
        /// <returns>An Unsubscriber that removes the observer from the link</returns>
        public IDisposable Subscribe(IObserver<Message> observer)
        {
            // A repeated subscribe keeps the existing record list; only a first subscribe resets
            // it.
            lock (observers)
            {
                if (!observers.Contains(observer)) // observer not known yet
                {
                    observers.Add(observer); // subscribe to link
                    // The cast gives a null key for an observer that is not a Connection, and
                    // ConcurrentDictionary rejects null keys.
                    Records[observer as Connection] = new List<Record>(); // reset the recordlist
                }
            }
            return new Unsubscriber<Message>(observers, observer);
        }

        internal class Unsubscriber<TMessage> : IDisposable
        {
            private readonly List<IObserver<TMessage>> observers;
            private readonly IObserver<TMessage> observer;

            internal Unsubscriber(List<IObserver<TMessage>> observers, IObserver<TMessage> observer)
            {
                this.observers = observers;
                this.observer = observer;
            }

            public void Dispose()
            {
                // Disposing twice is harmless, since removal only happens while the observer is
                // present.
                lock (observers)
                {
                    if (observers.Contains(observer))
                        observers.Remove(observer);
                }
            }
        }
    }
}
