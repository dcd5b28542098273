/*
 * Runs one described call and returns its result object.
 */
namespace JalvaNia.SMConnector.Connections.Prtg.API
{
    public interface IAPIHandler
    {
        IAPIResult Execute(IAPICall call);
    }
}
