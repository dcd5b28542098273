using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalvaNia.Common.Logging;
using JalvaNia.SMConnector.Connections.TopDesk.Exceptions;
using JalvaNia.SMConnector.Connections.TopDesk.TOPdesk.Serialization;
using JalvaNia.SMConnector.Core;
using JalvaNia.SMConnector.Core.DataClasses;
using JalvaNia.SMConnector.Core.Exceptions;

namespace JalvaNia.SMConnector.Connector.Connections.TopDesk
{
    /// <summary>
    /// Talks to the incident endpoints with one HttpClient, authenticating either with Basic
    /// credentials on every request or with a session token that is renewed after six hours.
    /// </summary>
    public class TopDeskV1_0_0ConnectionHandler : ITopDeskConnectionHandler, IDisposable
    {
        private readonly Log log = LogWrapper.Instance.Log;
        private HttpClient client;

        private string topDeskPassword;
        private string topDeskUsername;
        private string topdeskHostname;
        private bool useApplicationPassword;
        private string topDeskApItoken;
        private DateTime tokenDate;
        private readonly object tokenLock = new object();

        public TopDeskV1_0_0ConnectionHandler(string topDeskPassword, string topDeskUsername, string topDeskHostname, bool useApplicationPassword = true)
        {
            this.topDeskUsername = topDeskUsername;
            this.topDeskPassword = topDeskPassword;
            topdeskHostname = topDeskHostname;
            this.useApplicationPassword = useApplicationPassword;
            // MinValue marks "no token yet", so the first token-mode request always logs in
            // because MinValue plus six hours is already in the past.
            tokenDate = DateTime.MinValue;
    
            client = new HttpClient
            {
                BaseAddress = new Uri(topDeskHostname)
            };
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(
                new MediaTypeWithQualityHeaderValue("application/json"));
        }
        

        /// <summary>
        /// The finalizer sends no logout: a request there could block or end the process.
        /// </summary>
        ~TopDeskV1_0_0ConnectionHandler()
        {
            Dispose(false);
        }

        public async Task<Record> CreateTicket(TOPdeskCreateTicketRequest ticket, Record record)
        {
            // Locks on the alert so a concurrent create for the same alert sees a ticket id
            // written by another thread.
            lock (record.Alert)
            {
                if (record.Alert.TicketId != null && record.Alert.TicketId.Trim() != string.Empty)
                {
                    throw new TicketAlreadyExistsException(
                        $"Alert with id '{record.Alert.AlertId}' already contains ticketid '{record.Alert.TicketId}', skip record",
                        record.Alert.TicketId);
                }
            }
    
            var serializedTicket = JsonConvert.SerializeObject(ticket, Formatting.None,
                new JsonSerializerSettings {NullValueHandling = NullValueHandling.Ignore});
            log.LogDebugMessage($"{record.Id} - create ticket using request body {serializedTicket}");

            Tuple<string, HttpStatusCode> result = null;
            try
            {
                result = await CreateTicketInternal(serializedTicket, record.Id.ToString());
            }
            catch (RecordProcessingException e)
            {
                // Only this exact server message triggers one re-login and a single retry; any
                // other RecordProcessingException goes on to the caller.
                if (e.InnerException?.Message == "No authentication code was supplied for creating this incident")
                {
                    log.LogDebugMessage("Unauthorized response returned from TOPdesk, get a new token and try again");
                    // LoginTopDesk blocks on its own request with Wait() inside this async method.
                    lock (tokenLock)
                    {
                        LoginTopDesk();
                    }
                    result = await CreateTicketInternal(serializedTicket, record.Id.ToString());
                }
                else
                {
                    throw;
                }
            }

            if (result == null)
            {
                throw new RecordProcessingException("Create or update task result null");
            }
    
            string id;
            try
            {
                var json = JObject.Parse(result.Item1);
                // A body without "number" yields a NullReferenceException here, which is reported
                // as a malformed response.
                id = json["number"].ToString();
            }
            catch (Exception e)
            {
                var message = "Exception occurred parsing the TOPdesk API reponse body";
                if (e is NullReferenceException || e is JsonReaderException)
                {
                    message = "TOPdesk API response body malformed, could not read ticket id";
                }

                throw new RecordProcessingException(message, e);
            }

            // Checked again after the await because another thread may have set a ticket id while
            // the request was in flight; the existing id is kept and the new one is reported.
            lock (record.Alert)
            {
                if (record.Alert.TicketId != null && record.Alert.TicketId.Trim() != string.Empty)
                {
                    throw new RecordProcessingException(@"Could not update ticket id on the alert", new TicketAlreadyExistsException(
                        $"The alert already contains ticket id '{record.Alert.TicketId}'. New created ticket id '{id}' will not be written on the alert", id));
                }

                record.Alert.TicketId = id;
            }

            return record;
        }


        /// <summary>
        ///     Update a ticket on the topdesk platform using a partial update.
        /// </summary>
        /// <param name="ticket">The incident body containing the fields that need to be updated.</param>
        /// <param name="record">The <see cref="Record" /> whose alert holds the ticket id of the incident that needs to be updated.</param>
        /// <returns>The <see cref="Record" />.</returns>
        public async Task<Record> UpdateTicket(TOPdeskCreateTicketRequest ticket, Record record)
        {
            var ticketId = record.Alert.TicketId;
            if (string.IsNullOrEmpty(ticketId))
            {
                throw new RecordProcessingException(
                    $"Tried to update record with id: {record.Alert.TicketId} and no ConnectorId");
            }

            // An update body with no property set is not sent, and the record is returned
            // unchanged.
            if (!ticket.IsAPropertySet())
            {
                log.LogDebugMessage(
                    $"{record.Id} - not sending a request to TOPdesk as the body does not contain any content");
                return record;
            }

            var serializedTicket = JsonConvert.SerializeObject(ticket, Formatting.None,
                new JsonSerializerSettings {NullValueHandling = NullValueHandling.Ignore});
            
            var path = $"tas/api/incidents/number/{ticketId}";
            log.LogDebugMessage($"{record.Id} - sending update message to topdesk, path '{path}'");

            var messageTask = SendMessageToTopdesk(path, Method.Put, serializedTicket, record.Id.ToString());
            var result = await messageTask;
            // Awaiting a cancelled task throws before this check is reached, so this branch only
            // matters if cancellation surfaces differently.
            if (messageTask.IsCanceled)
            {
                throw new HttpClientTimeoutOrCanceledException();
            }
            
            // "No fields changed" error code suggests the alert was correctly was send to TOPdesk
            // but it contains no new infomation. It is okay for this error code to pop up
            // but when it happens, the call also shouldn't throw an error
            try
            {
                // A 400 whose body contains "No fields changed" counts as success; any other 400
                // goes to VerifyStatusCode.
                if (result.Item2 == HttpStatusCode.BadRequest)
                {
                    if (result.Item1.Contains("No fields changed"))
                    {
                        return record;
                    }
                }
                VerifyStatusCode(result.Item2, result.Item1);
            }
            catch (Exception e)
            {
                throw new RecordProcessingException(
                    "The request to the TOPdesk API returned an error, see innerException for details",
                    e);
            }

            return record;
        }

        /// <summary>
        /// Gathers a list of tickets from topdesk modified since the given date
        /// </summary>
        /// <param name="dateTime">Date time of oldest tickets</param>
        /// <returns></returns>
        public async Task<List<JObject>> GetTicketsSince(DateTime dateTime)
        {
            string path = "tas/api/incidents";
            // Only the UTC date is sent, so incidents changed earlier on the same UTC day are
            // returned too, e.g. 2:30 local at UTC+2 becomes the previous day.
            string modificationDateStart = $"{dateTime.ToUniversalTime():yyyy}-{dateTime.ToUniversalTime():MM}-{dateTime.ToUniversalTime():dd}";

            var currentPosition = 0;
            var pageSize = 100;

            var result = new List<JObject>();

            var stop = false;
            while (!stop)
            {
                var body =
                    $"modification_date_start={modificationDateStart}&start={currentPosition}&page_size={pageSize}";
                var messageTask = SendMessageToTopdesk(path, Method.Get, body, null);
                var statusCodeTuple = await messageTask;
                if (messageTask.IsCanceled)
                {
                    throw new HttpClientTimeoutOrCanceledException();
                }

                // Non-2xx codes throw here, so the switch only sees success codes.
                VerifyStatusCode(statusCodeTuple.Item2, statusCodeTuple.Item1);
                switch (statusCodeTuple.Item2)
                {
                    case HttpStatusCode.OK:
                        result.AddRange(JsonConvert.DeserializeObject<List<JObject>>(statusCodeTuple.Item1));
                        stop = true;
                        break;
                    case HttpStatusCode.NoContent:
                        stop = true;
                        break;
                    // 206 means more pages remain; the next request starts pageSize (100) items
                    // further, e.g. start=0, 100, 200.
                    case HttpStatusCode.PartialContent:
                        result.AddRange(JsonConvert.DeserializeObject<List<JObject>>(statusCodeTuple.Item1));
                        currentPosition += pageSize;
                        break;
                    default:
                        // Any other 2xx code repeats the same request with the same start and no
                        // delay, so such a response loops indefinitely.
                        continue;
                }

                if (!stop)
                {
                    // if we are in this part of the code, there is more info partial in the reponse
                    // make sure we apply some delay before fetching the next par
                    Thread.Sleep(10);
                }
            }

            return result;
        }

        public async Task<JObject> GetTicketByExternalNumber(string externalNumber)
        {
            string path = "tas/api/incidents";
            // Asks for at most one open incident, newest first, so the most recently created match
            // is returned.
            var body = $"external_number={Uri.EscapeDataString(externalNumber)}&closed=false&page_size=1&order_by=creation_date+DESC";
            log.LogDebugMessage($"Using parameters \"{body}\" to fetch incident with external number \"{externalNumber}\" from topdesk.");
            var messageTask = SendMessageToTopdesk(path, Method.Get, body, null);
            var result = await messageTask;
            if (messageTask.IsCanceled)
            {
                throw new HttpClientTimeoutOrCanceledException();
            }

            VerifyStatusCode(result.Item2, result.Item1);
            switch (result.Item2)
            {
                case HttpStatusCode.OK:
                case HttpStatusCode.PartialContent:

                    try
                    {
                        var incidents = JsonConvert.DeserializeObject<List<JObject>>(result.Item1);
                        // An empty list makes First() throw InvalidOperationException, which is
                        // turned into null.
                        return incidents.First();
                    }
                    catch (InvalidOperationException)
                    {
                        return null;
                    }
                case HttpStatusCode.NoContent:
                    return null;

                default:
                    throw new RequestFailedException($"Request to update an incident failed due to an unexpected HTTP status code: {result.Item2} and message: {result.Item1} ");
            }
        }

        private async Task<Tuple<string, HttpStatusCode>> CreateTicketInternal(string serializedTicket, string operationId = null)
        {
            var messageTask = SendMessageToTopdesk("tas/api/incidents/", Method.Post, serializedTicket, operationId);
            var result = await messageTask;
            if (messageTask.IsCanceled)
            {
                throw new HttpClientTimeoutOrCanceledException();
            }
            
            try
            {
                VerifyStatusCode(result.Item2, result.Item1);
            }
            catch (Exception e)
            {
                throw new RecordProcessingException("The request to the TOPdesk API returned an error, see innerException for details", e);
            }

            return result;
        }


        /// <summary>
        ///     Authenticates the API with TOPdesk, and adds the bearer token to the http client headers for future requests
        /// </summary>
        /// <exception cref="HttpClientTimeoutOrCanceledException">
        ///     When the http client times out or the request is cancelled
        /// </exception>
        /// <exception cref="ConnectionAuthenticationException">The supplied username or password are incorrect</exception>
        private void LoginTopDesk()
        {
            // The first login request is sent with Basic credentials; the returned token then
            // replaces that header.
            var authenticationHeaderValue = Encoding.ASCII.GetBytes(topDeskUsername + ":" + topDeskPassword);
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(authenticationHeaderValue));

            string path = "tas/api/login/operator";
            var task = SendMessageToTopdesk(path, Method.Get);
            task.Wait();
            if (task.IsCanceled)
            {
                throw new HttpClientTimeoutOrCanceledException();
            }

            try
            {
                VerifyStatusCode(task.Result.Item2, task.Result.Item1);
            }
            catch (Exception e)
            {
                throw new ConnectionAuthenticationException(client.BaseAddress.ToString(), topDeskUsername,
                    e.Message, e);
            }


            // The login response body is the token itself, not JSON.
            topDeskApItoken = task.Result.Item1;
            // Local time is used here and in the expiry checks, so all comparisons stay on the
            // same clock.
            tokenDate = DateTime.Now;
            log.LogEvent("CONN_TOPDESK_LOGIN", null, topdeskHostname, topDeskUsername);

            // The token header value is sent as id="<token>" under the TOKEN scheme.
            var authHeader = $@"id=""{topDeskApItoken}""";
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("TOKEN", authHeader);
        }

        /// <summary>
        ///     Logouts the API from TOPdesk and removes the authentication header
        /// </summary>
        private void LogoutTopDesk()
        {
            // Tokens older than eight hours are treated as already expired and no logout is sent;
            // MinValue also falls in this branch.
            if (DateTime.Compare(tokenDate.AddHours(8), DateTime.Now) < 0)
            {
                // no need to logout as its already expired
                return;
            }

            var task = SendMessageToTopdesk("tas/api/logout", Method.Get);
            task.Wait();
            tokenDate = DateTime.MinValue;

            if (task.IsCanceled)
            {
                throw new HttpClientTimeoutOrCanceledException();
            }
        }

        /// <summary>
        ///     Check if topdesk token still valid, otherwise get new token
        /// </summary>
        private void CheckTokenDate()
        {
            // Renews two hours before the eight-hour expiry assumed by LogoutTopDesk; one
            // request at a time logs in, the others then see the new token.
            lock (tokenLock)
            {
                if (DateTime.Compare(tokenDate.AddHours(6), DateTime.Now) < 0)
                {
                    log.LogDebugMessage($"Token expired, requesting new token");
                    LoginTopDesk();
                }
            }
        }

        /// <inheritdoc />
        public void Dispose()
        {
            Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            // Runs before the client is disposed because the logout needs the client; with an
            // application password the token date stays MinValue, so no logout is sent.
            if (disposing)
            {
                try
                {
                    LogoutTopDesk();
                }
                finally
                {
                    client.Dispose();
                    client = null;
                }
            }
        }


        /// <summary>
        ///     Handle authentication for TOPdesk
        /// </summary>
        /// <param name="path">Endpoint where to send message</param>
        private void HandleAuthentication(string path)
        {
            if (useApplicationPassword)
            {
                AddApplicationPasswordAuthorizationHeader();
            }
            else
            {
                // a login path is used for getting a token, so we should skip the login check there
                if (path == "tas/api/login/operator") return;

                // if there is not yet a token, or the token is old, get a new token
                CheckTokenDate();
            }
        }

        /// <summary>
        ///     Add authorization to client http headers if it does not exist already
        /// </summary>
        private void AddApplicationPasswordAuthorizationHeader()
        {
            // An existing header is kept as is, so credentials are encoded once per client.
            if (client.DefaultRequestHeaders.Authorization != null) return;

            var authenticationHeaderValue = Encoding.ASCII.GetBytes(topDeskUsername + ":" + topDeskPassword);
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(authenticationHeaderValue));
        }

        private enum Method
        {
            Get,
            Post,
            Put
        }

        /// <summary>
        ///     Send a message to topdesk
        /// </summary>
        /// <param name="path">Endpoint path</param>
        /// <param name="method">The <see cref="Method" /> that will be used for this request</param>
        /// <param name="operationId"></param>
        /// <returns></returns>
        private async Task<Tuple<string, HttpStatusCode>> SendMessageToTopdesk(string path, Method method, string operationId = null)
        {
            return await SendMessageToTopdesk(path, method, null, operationId);
        }
        
        /// <summary>
        ///     Send a message to topdesk
        /// </summary>
        /// <param name="path">Endpoint path</param>
        /// <param name="method">The <see cref="Method" /> that will be used for this request</param>
        /// <param name="body">Http body</param>
        /// <param name="operationId"></param>
        /// <returns></returns>
        private async Task<Tuple<string, HttpStatusCode>> SendMessageToTopdesk(string path, Method method,
            string body, string operationId = null)
        {
            HandleAuthentication(path);
            var logMessage = $"Path: {path}; method: {method}; body: {body}";
            if (operationId != null)
            {
                logMessage = $"{operationId} - {logMessage}";
            }
            log.LogDebugMessage(logMessage);
            HttpResponseMessage response;
            string token;
            switch (method)
            {
                case Method.Get:
                        // For GET the body is used as the query string; a null body leaves a
                        // trailing "?".
                        response = await client.GetAsync($"{path ?? String.Empty}?{body}");
                        token = await response.Content.ReadAsStringAsync();
                    break;
                case Method.Post:
                        var content = new StringContent(body ?? String.Empty, Encoding.UTF8, "application/json");
                        response = await client.PostAsync(path ?? String.Empty, content);
                        token = await response.Content.ReadAsStringAsync();
                    break;
                case Method.Put:
                    content = new StringContent(body ?? String.Empty, Encoding.UTF8, "application/json");
                    response = await client.PutAsync(path ?? String.Empty, content);
                    token = await response.Content.ReadAsStringAsync();
                    break;
                default:
                    return null;
            }
            // An empty body is replaced by the reason phrase so error handling and logging still
            // have text.
            if (string.IsNullOrEmpty(token) && !string.IsNullOrEmpty(response.ReasonPhrase))
            {
                token = response.ReasonPhrase;
            }
            // The login response holds the token, so it is never logged; other bodies are cut to
            // 200 characters.
            var loggedBody = path == "tas/api/login/operator"
                ? "<hidden>"
                : (token?.Length > 200 ? token?.Substring(0, 200) : token);
            logMessage =
                $"Status code: {response.StatusCode}; body: {loggedBody}";
            if (operationId != null)
            {
                logMessage = $"{operationId} - {logMessage}";
            }

            log.LogDebugMessage(logMessage);

             return new Tuple<string, HttpStatusCode>(token, response.StatusCode);
        }

        /// <summary>
        ///     Checks if the response from topdesk is a success or an error.
        ///     If it is a succes, the function simply returns. If it is an error statuscode, it throws an exception in which the
        ///     errorMessage is set to the body of the HTTP response.
        /// </summary>
        /// <param name="statusCode">The HTTP status code that was returned.</param>
        /// <param name="body">Body of the return status message from TOPdesk</param>
        private void VerifyStatusCode(HttpStatusCode statusCode, string body)
        {
            if ((int) statusCode >= 200 && (int) statusCode < 300)
            {
                return;
            }

            var message = string.Empty;
            try
            {
                // A body that is not a JSON object makes the cast or parse throw, and the raw body
                // is used as the message; a null body deserializes to null and also ends up here.
                JObject json = JsonConvert.DeserializeObject<JObject>(body);
                if (json.ContainsKey("message"))
                {
                    message = json["message"].ToString();
                }
            }
            catch
            {
                message = body;
            }

            switch (statusCode)
            {
                // Only 401 and 400 pass the server message on; CreateTicket relies on the 401 text
                // to decide whether to log in again.
                case HttpStatusCode.Unauthorized:
                    throw new RequestFailedException(message);
                case HttpStatusCode.Forbidden:
                    throw new RequestFailedException(
                        "The SMConnector has insufficient permissions to update this incident");
                case HttpStatusCode.NotFound:
                    throw new InvalidRequestException(
                        "The request to update an incident contains a reference to an item that does not exist");
                case HttpStatusCode.InternalServerError:
                    throw new RequestFailedException(
                        "The request failed due to an internal server error at the TOPdesk server");
                case HttpStatusCode.BadRequest:
                    throw new InvalidRequestException($"The request contains invalid elements. Message: {message}");
                // we do not expect other situations, do not catch in a separate throw
                default:
                    throw new RequestFailedException(
                        $"Request to update an incident failed due to an unexpected HTTP status code: {statusCode} and message: {body} ");
            }
        }
    }
}
