namespace JalvaNia.SMConnector.Connector.Connections.TopDesk {
    using System.Collections.Generic;
    using System.Threading.Tasks;

    using JalvaNia.SMConnector.Connections.TopDesk.TOPdesk.Serialization;

    using Core.DataClasses;

    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Requests to the service-desk JSON API, with tickets exchanged as raw JObject or request
    /// contracts.
    /// </summary>
    public interface ITopDeskConnectionHandler {
        /// <summary>
        /// Gets tickets since a certain date using the 'modified_date_start' property provided by the TopDesk API
        /// </summary>
        /// <param name="dateTime">From this date onwards to now</param>
        Task<List<JObject>> GetTicketsSince(System.DateTime dateTime);

        /// <summary>
        /// Makes a request to create a new ticket in the TopDesk API
        /// </summary>
        /// <param name="ticket">The ticket that will be create in TopDesk</param>
        /// <param name="record">The record that belongs to the ticket</param>
        /// <returns>The resulting record object coming from the record passed as a parameter including the topDesk Id in the external ticket number</returns>
        Task<Record> CreateTicket(TOPdeskCreateTicketRequest ticket, Record record);

        /// <summary>
        /// Latches an active ticket. TopDesk Will check if the ticket is indeed open and return null if it is not open.
        /// </summary>
        /// <param name="ticket">The ticket in TOPDesk that will be updated.</param>
        /// <param name="record">The record of the ticket that will be updated.</param>
        Task<Record> UpdateTicket(TOPdeskCreateTicketRequest ticket, Record record);

        /// <summary>
        /// Looks up a ticket by the external number set in the create request.
        /// </summary>
        Task<JObject> GetTicketByExternalNumber(string externalNumber);
    }
}
