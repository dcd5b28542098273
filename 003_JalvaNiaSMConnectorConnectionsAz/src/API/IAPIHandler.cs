/*
 * Contract for running one IAPICall asynchronously and returning its parsed IAPIResult.
 */
using System.Threading.Tasks;
using JalvaNia.SMConnector.Connections.Common.API;

namespace JalvaNia.SMConnector.Connections.AzureMonitor.API
{
    public interface IAPIHandler
    {

        Task<IAPIResult> ExecuteAsync(IAPICall call);
    }
}
