namespace JalvaNia.SMConnector.Connections.Prtg.API
{
    /// <summary>
    /// Marker for the typed result a call makes of a response.
    /// </summary>
    public interface IAPIResult
    {
    }
}
