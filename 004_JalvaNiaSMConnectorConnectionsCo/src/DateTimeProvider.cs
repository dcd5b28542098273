/*
 * Returns the local system clock time through IDateTimeProvider.
 */
using System;

namespace JalvaNia.SMConnector.Connections.Common
{
    public class DateTimeProvider : IDateTimeProvider
    {
        public DateTime Now => DateTime.Now;
    }
}
