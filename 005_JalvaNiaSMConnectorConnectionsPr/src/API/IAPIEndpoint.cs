/*
 * Sends one described call and returns its response as a JObject.
 */
using Newtonsoft.Json.Linq;

namespace JalvaNia.SMConnector.Connections.Prtg.API
{
    public interface IAPIEndpoint
    {
        JObject TrySend(IAPICall apiCall);
    }
}
