// Replacement for a PRTG server: getstatus, the table output of one sensor and acknowledgealarm,
// each checking the username and passhash in the query.
using System.Collections.Generic;
using System.Collections.Specialized;
using Newtonsoft.Json.Linq;

namespace Stubs.Servers
{
    public class PrtgServer : StubServer
    {
        private readonly string username;
        private readonly string passhash;
        private readonly Dictionary<int, JObject> sensors = new Dictionary<int, JObject>();

        public PrtgServer(string username, string passhash)
        {
            this.username = username;
            this.passhash = passhash;
        }

        /// <summary>
        /// Sets a sensor's columns, as PRTG's table output has them (objid, name, device,
        /// priority, status, message, ...).
        /// </summary>
        public void SetSensor(JObject columns)
        {
            lock (Sync)
            {
                sensors[(int)columns["objid"]] = (JObject)columns.DeepClone();
            }
        }

        public JObject Sensor(int id)
        {
            lock (Sync)
            {
                return (JObject)sensors[id].DeepClone();
            }
        }

        protected override Response Handle(string method, string path, NameValueCollection query, string authorization, string body)
        {
            if (query["username"] != username || query["passhash"] != passhash)
            {
                return new Response { Status = 401, Body = "Unauthorized" };
            }

            switch (path)
            {
                case "api/getstatus.htm":
                    return Json(200, new { Version = "18.1.37.13946", UserTimeZone = "UTC" });
                case "api/table.json":
                    var rows = new JArray();
                    if (int.TryParse(query["filter_objid"], out var id) && sensors.TryGetValue(id, out var sensor))
                    {
                        rows.Add(sensor.DeepClone());
                    }
                    // The rows go under an empty key, and every stored column is returned whatever
                    // the query asks for. Real PRTG names the array after the content parameter,
                    // for example "sensors", and returns only the requested columns.
                    return new Response { Status = 200, Body = new JObject { ["prtg-version"] = "18.1.37.13946", ["treesize"] = rows.Count, [""] = rows }.ToString() };
                case "api/acknowledgealarm.htm":
                    if (!int.TryParse(query["id"], out id) || !sensors.TryGetValue(id, out sensor))
                    {
                        return new Response { Status = 400, Body = "Sensor not found" };
                    }
                    sensor["status"] = $"{sensor["status"]} (Acknowledged)";
                    sensor["message"] = query["ackmsg"];
                    return new Response { Status = 200, Body = "OK" };
                default:
                    return new Response { Status = 404, Body = "Not found" };
            }
        }
    }
}
