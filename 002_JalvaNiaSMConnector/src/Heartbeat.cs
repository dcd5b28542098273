/*
 * Writes a debug "Heartbeat" entry every 30 seconds on a dedicated thread, which starts in the
 * constructor and runs until Dispose aborts it or an exception ends the loop.
 */
using System;
using System.Threading;
using JalvaNia.Common.Logging;
using JalvaNia.SMConnector.Core;

namespace JalvaNia.SMConnector
{
    public class Heartbeat
    {
        private readonly Log log;
        private Thread heartbeaThread;

        public Heartbeat()
        {
            log = LogWrapper.Instance.Log;
            log.LogDebugMessage("Heartbeat class initialized, interval 30 seconds");
            heartbeaThread = new Thread(LogHeartbeat);
            heartbeaThread.Start();
        }
        ~Heartbeat()
        {
            log.LogDebugMessage("Destructor invoked");
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Only the disposing path aborts the thread; clearing the field means a second call finds
        /// null and does nothing but log.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            LogWrapper.Instance.Log.LogDebugMessage("Dispose called");
            if (disposing && heartbeaThread != null)
            {
                heartbeaThread.Abort();
                heartbeaThread = null;
            }
        }

        private void LogHeartbeat()
        {
            try
            {
                while (true)
                {
                    log.LogDebugMessage("Heartbeat");
                    Thread.Sleep(30000);
                }
            }
            catch (Exception exception)
            {
                // Aborting the thread surfaces here as an exception, so a stop through Dispose
                // still leaves one last log entry.
                log.LogDebugMessage($"Heartbeat exception, {exception}");
            }
        }
    }
}
