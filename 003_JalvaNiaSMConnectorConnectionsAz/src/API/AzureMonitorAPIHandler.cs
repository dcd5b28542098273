using System;
using System.Linq;
using System.Threading.Tasks;
using JalvaNia.Common.Logging;
using JalvaNia.SMConnector.Connections.AzureMonitor.API.ApiResults;
using JalvaNia.SMConnector.Connections.Common;
using JalvaNia.SMConnector.Connections.Common.API;
using JalvaNia.SMConnector.Connections.Common.Exceptions;
using JalvaNia.SMConnector.Core;
using CommonExceptions = JalvaNia.SMConnector.Connections.Common.Exceptions;

namespace JalvaNia.SMConnector.Connections.AzureMonitor.API
{
	/// <summary>
	/// Adds a bearer token to each call, fetching a new one when none is held or it has expired.
	/// </summary>
	public class AzureMonitorAPIHandler : IAPIHandler
	{
		//Credentials for sender identification
		private readonly string clientId;
		private readonly string clientSecret;
		private readonly string tenantId;

		//Http connections
		private IAPIEndpoint apiEndpoint;
		private IAPIEndpoint loginEndpoint;

		private string apiVersion;

		private TokenResult apiToken;

		private Log log = LogWrapper.Instance.Log;

		/// <summary>
		/// Constructor AzureMonitorAPIHandler
		/// </summary>
		/// <param name="clientId">The id of the client to communicate with the API</param>
		/// <param name="clientSecret">The secret of the client to communicate with the API</param>
		/// <param name="tenantId">The id of the tenant where the application is registered</param>
		/// <param name="apiEndpoint">The endpoint where API calls are fired to</param>
		/// <param name="loginEndpoint">The endpoint where Token calls are fired to</param>
		/// <param name="apiVersion">The API version that API calls should go to</param>
		public AzureMonitorAPIHandler(
			string tenantId,
			string clientId,
			string clientSecret,
			IAPIEndpoint apiEndpoint,
			IAPIEndpoint loginEndpoint,
			string apiVersion = "2018-05-05")
		{
			this.tenantId = tenantId;
			this.clientId = clientId;
			this.clientSecret = clientSecret;
			this.apiEndpoint = apiEndpoint;
			this.loginEndpoint = loginEndpoint;
			this.apiVersion = apiVersion;
		}

		/// <summary>
		/// Execute the call to the API and handle exceptions
		/// </summary>
		/// <param name="call">IApiCalls that specifies the execution</param>
		/// <returns>Returns an IApiRequest that contains a JObject as result</returns>
		public async Task<IAPIResult> ExecuteAsync(IAPICall call)
		{
			if (apiToken == null || apiToken.IsExpired())
			{
				// A failed fetch leaves the old token in place and raises
				// APIAuthenticationException to the caller.
				if (!await TryGetTokenAsync())
				{
					throw new APIAuthenticationException("Could not get a Token", new Exception(), call);
				}
			}

			try
			{
				call.APIVersion = apiVersion;
				call.HttpHeader = apiToken.GetHttpHeader();
				var result = await apiEndpoint.TrySendAsync(call);
				return call.ConvertJObjectToAPIResult(result);

			}
			catch (Exception ex) when (ex is APIExecuteException || ex is HttpClientTimeoutOrCanceledException)
			{
				throw new APIExecuteException("Could not execute the API call", ex, call );
			}
			catch (APIParseException apiParseEx)
			{
				throw new APIExecuteException("Could not parse the API response to a Json object", apiParseEx, call);
			}
		}

		/// <summary>
		/// Try to get token
		/// </summary>
		/// <returns>True if token has been acquired, otherwise false</returns>
		private async Task<bool> TryGetTokenAsync()
		{
			try
			{
				var callToken = new TokenCall
				{
					TenantId = tenantId,
					ClientId = clientId,
					ClientSecret = clientSecret,
				};

				//Try to get a token from the AzureMonitor with the given arguments
				var result = await loginEndpoint.TrySendAsync(callToken);
				apiToken = callToken.ConvertJObjectToAPIResult(result) as TokenResult;
				log.LogDebugMessage($"Got Authentication token with clientId: {clientId}, tenantId: {tenantId}");
			}
			catch (Exception e)
			{
				log.LogDebugMessage($"Error getting token for authentication, error: {e}");
				return false;
			}
			return true;
		}
	}
}
