namespace JalvaNia.SMConnector.Core.DataClasses
{
    /// <summary>
    /// Severity of an Alert.
    /// </summary>
    public enum Severity
    {
        /// <summary>
        /// Declared least to most severe, so the numeric order follows severity.
        /// </summary>
        INFORMATIONAL,
        WARNING,
        CRITICAL
    }
}
