// Replacement for the Nancy web framework (not served by the package registry): the members the
// PRTG connection calls. NancyHost serves every NancyModule over System.Net.HttpListener; a module
// is made for each request, and an int that a route returns is the response's status code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Nancy
{
    public class Request
    {
        public Stream Body { get; internal set; }
        public string UserHostAddress { get; internal set; }
    }

    public class RouteBuilder
    {
        internal readonly Dictionary<string, Func<dynamic, dynamic>> Routes = new Dictionary<string, Func<dynamic, dynamic>>();

        public Func<dynamic, dynamic> this[string path]
        {
            // The path is kept with its slashes trimmed and later matched exactly and
            // case-sensitively, whereas Nancy also takes route patterns with captured parameters
            // and by default ignores case.
            set => Routes[path.Trim('/')] = value;
        }
    }

    public abstract class NancyModule
    {
        public RouteBuilder Get { get; } = new RouteBuilder();
        public RouteBuilder Post { get; } = new RouteBuilder();
        public Request Request { get; internal set; }

        internal RouteBuilder Routes(string method)
        {
            return string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase) ? Post
                : string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase) ? Get : null;
        }
    }
}

namespace Nancy.Extensions
{
    public static class StreamExtensions
    {
        public static string AsString(this Stream stream, Encoding encoding = null)
        {
            using (var reader = new StreamReader(stream, encoding ?? Encoding.UTF8, true, 1024, true))
            {
                return reader.ReadToEnd();
            }
        }
    }
}

namespace Nancy.Helpers
{
    public static class HttpUtility
    {
        public static string UrlEncode(string value)
        {
            return System.Web.HttpUtility.UrlEncode(value);
        }
    }
}

namespace Nancy.Hosting.Self
{
    public class UrlReservations
    {
        /// <summary>
        /// Ignored in this stub, whereas Nancy with this set tries to create missing URL
        /// reservations when the host starts.
        /// </summary>
        public bool CreateAutomatically { get; set; }
    }

    public class HostConfiguration
    {
        public UrlReservations UrlReservations { get; set; } = new UrlReservations();

        /// <summary>
        /// Listens on every address of the machine instead of localhost only.
        /// </summary>
        public bool RewriteLocalhost { get; set; } = true;

        public Action<Exception> UnhandledExceptionCallback { get; set; }
    }

    public class NancyHost : IDisposable
    {
        private readonly HostConfiguration configuration;
        private readonly Uri[] baseUris;
        private readonly List<Type> modules;
        private HttpListener listener;

        public NancyHost(HostConfiguration configuration, params Uri[] baseUris)
        {
            this.configuration = configuration ?? new HostConfiguration();
            this.baseUris = baseUris;
            modules = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(assembly =>
                {
                    try { return assembly.GetTypes(); }
                    catch (System.Reflection.ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); }
                })
                .Where(type => typeof(NancyModule).IsAssignableFrom(type) && !type.IsAbstract)
                .ToList();
        }

        public void Start()
        {
            listener = new HttpListener();
            foreach (var uri in baseUris)
            {
                var host = configuration.RewriteLocalhost && uri.IsLoopback && uri.Host == "localhost" ? "+" : uri.Host;
                listener.Prefixes.Add($"{uri.Scheme}://{host}:{uri.Port}{uri.AbsolutePath}");
            }
            listener.Start();
            Task.Run(Listen);
        }

        public void Stop()
        {
            listener?.Close();
            listener = null;
        }

        public void Dispose()
        {
            Stop();
        }

        private async Task Listen()
        {
            var current = listener;
            while (current != null && current.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await current.GetContextAsync();
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    return;
                }
                _ = Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            try
            {
                var path = context.Request.Url.AbsolutePath.Trim('/');
                Func<dynamic, dynamic> route = null;
                NancyModule module = null;
                foreach (var type in modules)
                {
                    module = (NancyModule)Activator.CreateInstance(type);
                    var routes = module.Routes(context.Request.HttpMethod);
                    if (routes != null && routes.Routes.TryGetValue(path, out route))
                    {
                        break;
                    }
                }

                if (route == null)
                {
                    context.Response.StatusCode = 404;
                    return;
                }

                module.Request = new Request
                {
                    Body = context.Request.InputStream,
                    UserHostAddress = context.Request.RemoteEndPoint?.Address.ToString()
                };
                // The route gets null as its parameters, where Nancy passes a dynamic dictionary
                // of the values captured from the path.
                object result = route(null);
                if (result is int || result is HttpStatusCode)
                {
                    context.Response.StatusCode = (int)result;
                }
                else if (result != null)
                {
                    // Written without a Content-Type header, whereas Nancy sends a returned string
                    // as text/html.
                    var body = Encoding.UTF8.GetBytes(result.ToString());
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
            }
            catch (Exception e)
            {
                context.Response.StatusCode = 500;
                configuration.UnhandledExceptionCallback?.Invoke(e);
            }
            finally
            {
                context.Response.Close();
            }
        }
    }
}
