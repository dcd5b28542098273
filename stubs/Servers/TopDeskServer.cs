// Replacement for a TOPdesk server: the incident calls of its REST API, in memory. Basic
// authentication with the user and application password, or a token from the operator login.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Stubs.Servers
{
    public class TopDeskServer : StubServer
    {
        private readonly string user;
        private readonly string password;
        private readonly List<JObject> incidents = new List<JObject>();
        private readonly HashSet<string> tokens = new HashSet<string>();

        public TopDeskServer(string user, string password)
        {
            this.user = user;
            this.password = password;
        }

        /// <summary>
        /// How many operator logins were made.
        /// </summary>
        public int Logins { get; private set; }

        /// <summary>
        /// Creates an incident as an operator does, and returns a copy of it.
        /// </summary>
        public JObject AddIncident(JObject fields)
        {
            lock (Sync)
            {
                return (JObject)Create(fields).DeepClone();
            }
        }

        /// <summary>
        /// Changes an incident as an operator does.
        /// </summary>
        public void ChangeIncident(string number, Action<JObject> change)
        {
            lock (Sync)
            {
                var incident = incidents.Single(i => (string)i["number"] == number);
                change(incident);
                incident["modificationDate"] = Now();
            }
        }

        public List<JObject> Incidents
        {
            get
            {
                lock (Sync)
                {
                    return incidents.Select(i => (JObject)i.DeepClone()).ToList();
                }
            }
        }

        protected override Response Handle(string method, string path, NameValueCollection query, string authorization, string body)
        {
            if (path == "tas/api/login/operator" && method == "GET")
            {
                if (!IsBasic(authorization))
                {
                    return Json(401, new { message = "Invalid username or password" });
                }
                var token = Guid.NewGuid().ToString("N");
                tokens.Add(token);
                Logins++;
                return new Response { Status = 200, Body = token };
            }

            var session = authorization != null && authorization.StartsWith("TOKEN ")
                ? authorization.Substring(6).Replace("id=", string.Empty).Trim('"')
                : null;
            if (authorization != null && authorization.StartsWith("Basic ") && !IsBasic(authorization))
            {
                return Json(401, new { message = "Invalid username or password" });
            }
            if (!IsBasic(authorization) && !tokens.Contains(session ?? string.Empty))
            {
                return Json(401, new { message = "No authentication code was supplied for creating this incident" });
            }

            if (path == "tas/api/logout" && method == "GET")
            {
                tokens.Remove(session ?? string.Empty);
                return new Response { Status = 204 };
            }

            if (path.TrimEnd('/') == "tas/api/incidents" && method == "POST")
            {
                return Json(201, Create(JObject.Parse(body)));
            }

            if (path.StartsWith("tas/api/incidents/number/") && method == "PUT")
            {
                var incident = incidents.SingleOrDefault(i => (string)i["number"] == path.Substring(25));
                if (incident == null)
                {
                    return Json(404, new[] { new { message = "Incident not found" } });
                }
                var changes = JObject.Parse(body).Properties().Where(p => !JToken.DeepEquals(incident[p.Name], p.Value)).ToList();
                if (changes.Count == 0)
                {
                    return Json(400, new { message = "No fields changed" });
                }
                changes.ForEach(p => incident[p.Name] = p.Value);
                incident["modificationDate"] = Now();
                return Json(200, incident);
            }

            if (path == "tas/api/incidents" && method == "GET")
            {
                return List(query);
            }

            return Json(404, new { message = $"No route for {method} {path}" });
        }

        private Response List(NameValueCollection query)
        {
            IEnumerable<JObject> found = incidents;
            if (query["modification_date_start"] != null)
            {
                var since = DateTime.Parse(query["modification_date_start"]).Date;
                found = found.Where(i => (DateTime)i["modificationDate"] >= since);
            }
            if (query["external_number"] != null)
            {
                found = found.Where(i => (string)i["externalNumber"] == query["external_number"]);
            }
            if (query["closed"] != null)
            {
                found = found.Where(i => ((bool?)i["closed"] ?? false) == bool.Parse(query["closed"]));
            }
            // Only "creation_date DESC" changes the order, by reversing the order in which
            // incidents were added. Other order_by values are ignored, whereas real TOPdesk sorts
            // on them.
            if (query["order_by"] == "creation_date DESC")
            {
                found = found.Reverse();
            }

            var all = found.ToList();
            var start = int.Parse(query["start"] ?? "0");
            var pageSize = int.Parse(query["page_size"] ?? "10");
            var page = all.Skip(start).Take(pageSize).ToList();
            if (page.Count == 0)
            {
                return new Response { Status = 204 };
            }
            return Json(start + pageSize < all.Count ? 206 : 200, page);
        }

        private JObject Create(JObject fields)
        {
            var incident = (JObject)fields.DeepClone();
            var now = Now();
            // Incidents get no "id" field, and no route by id exists. Real TOPdesk gives every
            // incident an id and also accepts calls on incidents/id/.
            incident["number"] = $"I {DateTime.Now:yyMM} {incidents.Count + 1:D3}";
            incident["callDate"] = now;
            incident["creationDate"] = now;
            incident["modificationDate"] = now;
            incident["briefDescription"] = incident["briefDescription"] ?? JValue.CreateNull();
            incident["request"] = incident["request"] ?? JValue.CreateNull();
            incident["closed"] = incident["closed"] ?? false;
            incidents.Add(incident);
            return incident;
        }

        private DateTime Now()
        {
            return Unique(DateTime.Now);
        }

        private bool IsBasic(string authorization)
        {
            return authorization == "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes($"{user}:{password}"));
        }
    }
}
