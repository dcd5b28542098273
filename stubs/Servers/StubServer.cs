// Replacement server base: an HttpListener on 127.0.0.1 at a free port that answers each request
// through Handle, one request at a time, until disposed.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Web;

namespace Stubs.Servers
{
    public abstract class StubServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private DateTime last = DateTime.MinValue;
        protected readonly object Sync = new object();

        protected StubServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(Listen);
        }

        public int Port { get; }

        public string Url => $"http://127.0.0.1:{Port}/";

        public void Dispose()
        {
            listener.Close();
        }

        /// <summary>
        /// Answers one request: the path without the leading slash, its query and body.
        /// </summary>
        protected abstract Response Handle(string method, string path, NameValueCollection query, string authorization, string body);

        /// <summary>
        /// The given time, or a millisecond past the last one given, so no two changes share a time.
        /// </summary>
        protected DateTime Unique(DateTime now)
        {
            last = now > last ? now : last.AddMilliseconds(1);
            return last;
        }

        protected static Response Json(int status, object body)
        {
            return new Response { Status = status, Body = Newtonsoft.Json.JsonConvert.SerializeObject(body) };
        }

        private async Task Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    return;
                }

                Response response;
                try
                {
                    string body;
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    {
                        body = reader.ReadToEnd();
                    }
                    var url = context.Request.Url;
                    lock (Sync)
                    {
                        // Requests are answered one at a time under Sync. The real PRTG and
                        // TOPdesk servers answer many at once, so here a slow request holds up
                        // every other one.
                        response = Handle(context.Request.HttpMethod, Uri.UnescapeDataString(url.AbsolutePath).TrimStart('/'),
                            HttpUtility.ParseQueryString(url.Query.TrimStart('?')), context.Request.Headers["Authorization"], body);
                    }
                }
                catch (Exception e)
                {
                    response = new Response { Status = 500, Body = e.Message };
                }

                try
                {
                    context.Response.StatusCode = response.Status;
                    context.Response.ContentType = "application/json";
                    var bytes = Encoding.UTF8.GetBytes(response.Body ?? string.Empty);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException)
                {
                }
            }
        }

        protected class Response
        {
            public int Status;
            public string Body;
        }
    }
}
