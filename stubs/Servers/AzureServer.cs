// Replacement for Azure's token service and Azure Monitor's alerts API: client-credential tokens,
// alerts listed by time window and sort field in pages joined by ctoken, and changestate.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using Newtonsoft.Json.Linq;

namespace Stubs.Servers
{
    public class AzureServer : StubServer
    {
        /// <summary>
        /// Two alerts a page, far fewer than Azure returns, so a few alerts are enough to make the
        /// client follow nextLink.
        /// </summary>
        private const int PageSize = 2;
        private readonly string clientId;
        private readonly string clientSecret;
        private readonly List<JObject> alerts = new List<JObject>();
        private readonly HashSet<string> tokens = new HashSet<string>();
        private readonly Dictionary<string, List<JObject>> pages = new Dictionary<string, List<JObject>>();

        public AzureServer(string clientId, string clientSecret)
        {
            this.clientId = clientId;
            this.clientSecret = clientSecret;
        }

        /// <summary>
        /// Raises an alert in a subscription, started now, and returns its id.
        /// </summary>
        public string AddAlert(string subscription, string name, string severity, JObject context = null)
        {
            lock (Sync)
            {
                var id = Guid.NewGuid().ToString();
                var now = Now();
                alerts.Add(new JObject
                {
                    ["id"] = $"/subscriptions/{subscription}/providers/Microsoft.AlertsManagement/alerts/{id}",
                    ["name"] = name,
                    ["type"] = "Microsoft.AlertsManagement/alerts",
                    ["properties"] = new JObject
                    {
                        ["essentials"] = new JObject
                        {
                            ["severity"] = severity,
                            ["alertState"] = "New",
                            ["monitorCondition"] = "Fired",
                            ["targetResource"] = $"/subscriptions/{subscription}/resourceGroups/rg/providers/vm/{name}-host",
                            ["targetResourceName"] = $"{name}-host",
                            ["startDateTime"] = now,
                            ["lastModifiedDateTime"] = now
                        },
                        ["context"] = context ?? new JObject()
                    }
                });
                return id;
            }
        }

        /// <summary>
        /// Changes an alert as a user in the portal does.
        /// </summary>
        public void ChangeAlert(string id, Action<JObject> change)
        {
            lock (Sync)
            {
                var essentials = Find(id)["properties"]["essentials"];
                change((JObject)essentials);
                essentials["lastModifiedDateTime"] = Now();
            }
        }

        public string AlertState(string id)
        {
            lock (Sync)
            {
                return (string)Find(id)["properties"]["essentials"]["alertState"];
            }
        }

        protected override Response Handle(string method, string path, NameValueCollection query, string authorization, string body)
        {
            if (method == "POST" && path.EndsWith("/oauth2/token"))
            {
                var form = HttpUtility.ParseQueryString(body);
                if (form["client_id"] != clientId || form["client_secret"] != clientSecret)
                {
                    return Json(401, new { error = "invalid_client", error_description = "Invalid client secret is provided." });
                }
                var token = Guid.NewGuid().ToString("N");
                // Tokens are kept for the life of the stub and never expire, whatever expires_on
                // says.
                tokens.Add(token);
                return Json(200, new
                {
                    token_type = "Bearer",
                    access_token = token,
                    expires_in = "3599",
                    expires_on = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds().ToString()
                });
            }

            // The api-version parameter is never checked here, whereas Azure rejects a call that
            // lacks it.
            if (authorization == null || !authorization.StartsWith("Bearer ") || !tokens.Contains(authorization.Substring(7)))
            {
                return Json(401, new { error = new { code = "InvalidAuthenticationToken", message = "The access token is invalid." } });
            }

            var match = Regex.Match(path, @"^subscriptions/([^/]+)/providers/Microsoft\.AlertsManagement/alerts(?:/([^/]+)/(changestate))?$");
            if (!match.Success)
            {
                return Json(404, new { error = new { code = "NotFound", message = $"No route for {path}" } });
            }
            var subscription = match.Groups[1].Value;

            if (method == "POST" && match.Groups[3].Success)
            {
                var alert = alerts.SingleOrDefault(a => (string)a["id"] == $"/subscriptions/{subscription}/providers/Microsoft.AlertsManagement/alerts/{match.Groups[2].Value}");
                if (alert == null)
                {
                    return Json(400, new { error = new { code = "ResourceNotFound", message = $"Alert '{match.Groups[2].Value}' not found in subscription '{subscription}'" } });
                }
                // newState is stored as given without any check, whereas Azure accepts only New,
                // Acknowledged or Closed; the request body is ignored.
                alert["properties"]["essentials"]["alertState"] = query["newState"];
                alert["properties"]["essentials"]["lastModifiedDateTime"] = Now();
                return Json(200, alert);
            }

            if (method == "GET")
            {
                return List(subscription, query);
            }

            return Json(404, new { error = new { code = "NotFound", message = $"No route for {method} {path}" } });
        }

        private Response List(string subscription, NameValueCollection query)
        {
            List<JObject> found;
            if (query["ctoken"] != null)
            {
                if (!pages.TryGetValue(query["ctoken"], out found))
                {
                    return Json(400, new { error = new { code = "InvalidToken", message = "Unknown continuation token" } });
                }
                pages.Remove(query["ctoken"]);
            }
            else
            {
                DateTime from = DateTime.UtcNow.AddDays(-30), to = DateTime.MaxValue;
                if (query["customTimeRange"] != null)
                {
                    var range = query["customTimeRange"].Split('/');
                    from = DateTime.Parse(range[0]).ToUniversalTime();
                    to = DateTime.Parse(range[1]).ToUniversalTime();
                }
                // Filters other than the subscription and customTimeRange, such as alertState or
                // severity, are ignored here, unlike Azure.
                var sortBy = query["sortBy"] ?? "startDateTime";
                found = alerts
                    .Where(a => ((string)a["id"]).StartsWith($"/subscriptions/{subscription}/"))
                    .Where(a => Started(a) >= from && Started(a) < to)
                    .Select(a => (JObject)a.DeepClone())
                    .OrderBy(a => (DateTime)a["properties"]["essentials"][sortBy])
                    .ToList();
                // sortOrder is not read: lastModifiedDateTime always gives newest first and any
                // other field oldest first, whereas Azure sorts in the order the caller asks for.
                if (sortBy == "lastModifiedDateTime")
                {
                    found.Reverse();
                }
                if (query["includeContext"] != "true")
                {
                    found.ForEach(a => ((JObject)a["properties"]).Remove("context"));
                }
            }

            var result = new JObject { ["value"] = new JArray(found.Take(PageSize)) };
            if (found.Count > PageSize)
            {
                var token = Guid.NewGuid().ToString("N");
                pages[token] = found.Skip(PageSize).ToList();
                result["nextLink"] = $"{Url}subscriptions/{subscription}/providers/Microsoft.AlertsManagement/alerts?api-version={query["api-version"]}&ctoken={token}";
            }
            return new Response { Status = 200, Body = result.ToString() };
        }

        private JObject Find(string id)
        {
            return alerts.Single(a => ((string)a["id"]).EndsWith("/" + id));
        }

        private static DateTime Started(JObject alert)
        {
            return ((DateTime)alert["properties"]["essentials"]["startDateTime"]).ToUniversalTime();
        }

        private DateTime Now()
        {
            return Unique(DateTime.UtcNow);
        }
    }
}
