/*
 * Holds one alert's fields together with its XML document, and answers XPath queries against that
 * document. SourceField.Content calls RunQuery for query-type sources, and Mapping.AlertToTicket
 * reads the alert while holding lock(alert).
 */
using System;
using System.Threading;
using System.Xml;

namespace JalvaNia.SMConnector.Core.DataClasses
{
    /// <summary>
    /// This class represents the data type Alert, it holds the Alert-specific fields and its XML context.
    /// </summary>
    public class Alert
    {
        public ReaderWriterLock AlertLock;

        public string AlertId;

        public string TicketId;

        public DateTime CreationDate;

        public string Name;

        public string Description;

        public Severity Severity;

        public string Source;
            
        public string Path;

        public XmlDocument Context;

        public XmlNamespaceManager NamespaceManager;

        public bool IsUpdate;

        public Alert() {
            // The only constructor creates the lock, so AlertLock is non-null on every instance.
            AlertLock = new ReaderWriterLock();
        }

        public string RunQuery(string query)
        {
            string result = string.Empty;
            XmlNodeList res;
            try
            {
                // The manager is needed only when the query uses namespace prefixes; without it a
                // prefixed query throws XPathException, and the method returns an empty string.
                if (NamespaceManager != null)
                {
                    res = Context.SelectNodes(query, NamespaceManager);
                }
                else
                {
                    res = Context.SelectNodes(query);
                }
            }
            catch (System.Xml.XPath.XPathException)
            {
                LogWrapper.Instance.Log.LogEvent("MAPPINGS_QUERY_INVALID", null, query);
                return string.Empty;
            }
            catch (NullReferenceException)
            {
                LogWrapper.Instance.Log.LogDebugMessage("Alert context missing, not able to perform query, return empty string");
                return string.Empty;
            }
            if (res != null)
            {
                LogWrapper.Instance.Log.LogDebugMessage("Result count: " + res.Count);
                foreach (XmlNode innerRes in res)
                {
                    // Inner texts are joined with no separator: two matched nodes with "a" and "b"
                    // give "ab".
                    result += innerRes.InnerText;
                }
            }
            else
            {
                LogWrapper.Instance.Log.LogDebugMessage("No query result, return empty string");
            }
            return result;
        }
    }
}
