using System;

namespace JalvaNia.SMConnector.Connections.Common
{
    /// <summary>
    /// Replaceable clock so time-dependent code can be tested deterministically.
    /// </summary>
    public interface IDateTimeProvider
    {
        /// <summary>
        /// Returns the current local date and time
        /// </summary>
        DateTime Now { get; }
    }

}
