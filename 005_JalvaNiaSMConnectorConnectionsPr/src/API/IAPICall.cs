/*
 * Describes one API request, meaning its path, verb and JSON body, and how its HTTP response
 * becomes a JObject, then a result.
 */
using Newtonsoft.Json.Linq;

namespace JalvaNia.SMConnector.Connections.Prtg.API
{
    public interface IAPICall
    {
        string Path { get; }
        CallMethod Method { get; }
        JObject Content { get; }

        JObject ConvertStreamToJObject(System.Net.Http.HttpResponseMessage content);
        IAPIResult ConvertJObjectToAPIResult(JObject content);
    }
}
