// Stand-in for the SCOM SDK (Microsoft.EnterpriseManagement.Common, .Configuration, .Runtime):
// the enums and exceptions the SCOM connection uses.
using System;

namespace Microsoft.EnterpriseManagement.Common
{
    public enum CacheMode
    {
        None,
        ManagementPacks,
        Configuration
    }

    public class ObjectNotFoundException : Exception
    {
        public ObjectNotFoundException(string message) : base(message) { }
    }

    /// <summary>
    /// Thrown by Update when the stored alert changed since this copy was read.
    /// </summary>
    public class ConcurrentUpdateException : Exception
    {
        public ConcurrentUpdateException(string message) : base(message) { }
    }

    public class ObjectQueryOptions
    {
        public static readonly ObjectQueryOptions Default = new ObjectQueryOptions();
    }
}

namespace Microsoft.EnterpriseManagement.Configuration
{
    public enum ManagementPackAlertSeverity
    {
        Information,
        Warning,
        Error,
        MatchMonitorHealth
    }

    public enum HealthState
    {
        Uninitialized,
        Success,
        Warning,
        Error
    }
}

namespace Microsoft.EnterpriseManagement.Runtime
{
    public enum TaskStatus
    {
        Scheduled,
        Started,
        Succeeded,
        Failed
    }

    public class MonitoringTaskResult
    {
        public Guid Id { get; set; }
        public TaskStatus Status { get; set; }
        public string ErrorMessage { get; set; }
    }
}
