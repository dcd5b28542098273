/*
 * Gives the whole process one shared Log, created with fixed settings and resource-supplied names
 * on first access to Log. A different instance can be put in through the setter.
 */
using JalvaNia.Common.Logging;
using JalvaNia.SMConnector.Core.Resources;

namespace JalvaNia.SMConnector.Core
{
    // Singleton pattern
    public class LogWrapper
    {
        private LogWrapper()
        {
        }

        public Log Log
        {
            get
            {
                return log ??
                    (log = new Log("JalvaNia.SMConnector.log", Resources.Resources.ApplicationRegisteryKey,
                        Resources.Resources.EventLogName, Resources.Resources.Events, 1000, Log.FileDebug.HIGH));
            }
            set => log = value;
        }

        public static readonly LogWrapper Instance = new LogWrapper();
        private Log log;
    }
}
