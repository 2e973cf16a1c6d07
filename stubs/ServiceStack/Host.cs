// Stand-in for ServiceStack's self-hosting web service framework (AppHostHttpListenerBase, Service,
// [Route], request/response DTOs), which is not served on NuGet here. It runs on
// System.Net.HttpListener and uses the real ServiceStack.Text for JSON.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Funq;
using ServiceStack.Text;

namespace ServiceStack
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public class RouteAttribute : Attribute
    {
        public RouteAttribute(string path) : this(path, null) { }
        public RouteAttribute(string path, string verbs)
        {
            Path = path;
            Verbs = verbs;
        }
        public string Path { get; set; }
        public string Verbs { get; set; }
    }

    public interface IReturn { }
    public interface IReturn<T> : IReturn { }
    public interface IReturnVoid : IReturn { }

    public class HostConfig
    {
        /// <summary>Error replies carry the exception's stack trace.</summary>
        public bool DebugMode { get; set; }
    }

    public interface IRequest
    {
        string Verb { get; }
        string PathInfo { get; }
        NameValueCollection QueryString { get; }
    }

    public interface IResponse
    {
        int StatusCode { get; set; }
        string ContentType { get; set; }
    }

    /// <summary>Base of the web services: one public Get/Post/Put/Delete/Any method per request DTO.</summary>
    public abstract class Service : IDisposable
    {
        public IRequest Request { get; set; }
        public IResponse Response { get; set; }
        internal Container Container { get; set; }

        public T TryResolve<T>()
        {
            return Container == null ? default(T) : Container.TryResolve<T>();
        }

        public virtual void Dispose() { }
    }

    public abstract class AppHostHttpListenerBase : IDisposable
    {
        static readonly string[] Verbs = { "GET", "POST", "PUT", "DELETE", "PATCH", "ANY" };
        readonly Assembly[] assemblies;
        readonly List<RestRoute> routes = new List<RestRoute>();
        HttpListener listener;
        string basePath = "";

        protected AppHostHttpListenerBase(string serviceName, params Assembly[] assembliesWithServices)
        {
            ServiceName = serviceName;
            assemblies = assembliesWithServices;
            Container = new Container();
            Config = new HostConfig();
        }

        public string ServiceName { get; private set; }
        public Container Container { get; private set; }
        public HostConfig Config { get; private set; }

        public abstract void Configure(Container container);

        public void SetConfig(HostConfig config)
        {
            Config = config;
        }

        /// <summary>Finds the services of the scanned assemblies and their routes, then runs Configure.</summary>
        public virtual AppHostHttpListenerBase Init()
        {
            foreach (var type in assemblies.SelectMany(a => a.GetTypes()).Where(t => typeof(Service).IsAssignableFrom(t) && !t.IsAbstract))
            {
                foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance))
                {
                    var ps = method.GetParameters();
                    if (ps.Length != 1 || !Verbs.Contains(method.Name.ToUpperInvariant()))
                        continue;
                    foreach (RouteAttribute route in ps[0].ParameterType.GetCustomAttributes(typeof(RouteAttribute), true))
                        routes.Add(new RestRoute(route, type, method));
                }
            }
            Configure(Container);
            return this;
        }

        /// <summary>Listens on urlBase, e.g. "http://*:9092/"; repeated slashes in the path are folded.</summary>
        public virtual AppHostHttpListenerBase Start(string urlBase)
        {
            var uri = urlBase.Replace("://*", "://localhost").Replace("://+", "://localhost");
            string path = "/" + string.Join("/", new Uri(uri).AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries));
            basePath = path.TrimEnd('/');
            string prefix = urlBase.Substring(0, urlBase.IndexOf('/', urlBase.IndexOf("//") + 2)) + basePath + "/";
            listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Task.Run(Listen);
            return this;
        }

        public virtual void Stop()
        {
            if (listener != null && listener.IsListening)
                listener.Stop();
        }

        public void Dispose()
        {
            Stop();
        }

        async Task Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Handle(context));
            }
        }

        void Handle(HttpListenerContext context)
        {
            var req = new ListenerRequest(context.Request, basePath);
            var res = new ListenerResponse(context.Response);
            try
            {
                Dictionary<string, string> pathValues = null;
                var route = routes.FirstOrDefault(r => r.Matches(req.Verb, req.PathInfo, out pathValues));
                if (route == null)
                {
                    WriteText(res, 404, "text/plain", "Handler for Request not found: " + req.Verb + " " + req.PathInfo);
                    return;
                }
                object dto = CreateRequest(route.RequestType, pathValues, req, context.Request);
                var service = (Service)Activator.CreateInstance(route.ServiceType);
                service.Request = req;
                service.Response = res;
                service.Container = Container;
                Container.AutoWire(service);
                object result;
                using (service)
                    result = route.Method.Invoke(service, new[] { dto });
                if (route.Method.ReturnType == typeof(void) || result == null)
                    WriteText(res, 204, null, null);
                else
                    WriteText(res, res.StatusCode, "application/json", JsonSerializer.SerializeToString(result, result.GetType()));
            }
            catch (Exception ex)
            {
                if (ex is TargetInvocationException && ex.InnerException != null)
                    ex = ex.InnerException;
                var status = new Dictionary<string, string> { { "errorCode", ex.GetType().Name }, { "message", ex.Message } };
                if (Config.DebugMode)
                    status["stackTrace"] = ex.StackTrace;
                WriteText(res, ex is ArgumentException || ex is FormatException ? 400 : 500, "application/json",
                    JsonSerializer.SerializeToString(new Dictionary<string, object> { { "responseStatus", status } }));
            }
        }

        /// <summary>Fills the request DTO from the JSON body, then the form, the query string and the path.</summary>
        static object CreateRequest(Type type, Dictionary<string, string> pathValues, IRequest req, HttpListenerRequest http)
        {
            string body = http.HasEntityBody ? new StreamReader(http.InputStream, http.ContentEncoding).ReadToEnd() : "";
            object dto = http.ContentType != null && http.ContentType.StartsWith("application/json") && body.Length > 0
                ? JsonSerializer.DeserializeFromString(body, type)
                : Activator.CreateInstance(type);
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (http.ContentType != null && http.ContentType.StartsWith("application/x-www-form-urlencoded"))
                AddAll(values, HttpUtility.ParseQueryString(body));
            AddAll(values, req.QueryString);
            foreach (var kv in pathValues)
                values[kv.Key] = kv.Value;
            foreach (var p in type.GetProperties().Where(p => p.CanWrite && values.ContainsKey(p.Name)))
            {
                string value = values[p.Name];
                p.SetValue(dto, p.PropertyType == typeof(string) ? value : TypeSerializer.DeserializeFromString(value, p.PropertyType));
            }
            return dto;
        }

        static void AddAll(Dictionary<string, string> values, NameValueCollection collection)
        {
            foreach (string key in collection.AllKeys.Where(k => k != null))
                values[key] = collection[key];
        }

        static void WriteText(ListenerResponse res, int status, string contentType, string text)
        {
            var http = res.Http;
            http.StatusCode = status;
            if (contentType != null)
                http.ContentType = contentType + "; charset=utf-8";
            if (text != null)
            {
                var bytes = Encoding.UTF8.GetBytes(text);
                http.ContentLength64 = bytes.Length;
                http.OutputStream.Write(bytes, 0, bytes.Length);
            }
            http.Close();
        }

        class RestRoute
        {
            readonly string[] parts;
            readonly string[] verbs;

            public RestRoute(RouteAttribute route, Type serviceType, MethodInfo method)
            {
                parts = route.Path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                verbs = method.Name.ToUpperInvariant() != "ANY" ? new[] { method.Name.ToUpperInvariant() }
                    : route.Verbs != null ? route.Verbs.ToUpperInvariant().Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    : null;
                ServiceType = serviceType;
                Method = method;
                RequestType = method.GetParameters()[0].ParameterType;
            }

            public Type ServiceType { get; private set; }
            public Type RequestType { get; private set; }
            public MethodInfo Method { get; private set; }

            /// <summary>Matches literal segments, {name} (one segment) and {name*} (the rest of the path).</summary>
            public bool Matches(string verb, string path, out Dictionary<string, string> values)
            {
                values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (verbs != null && !verbs.Contains(verb))
                    return false;
                var segments = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < parts.Length; i++)
                {
                    string part = parts[i];
                    if (part.StartsWith("{") && part.EndsWith("*}"))
                    {
                        values[part.Substring(1, part.Length - 3)] = string.Join("/", segments.Skip(i));
                        return true;
                    }
                    if (i >= segments.Length)
                        return false;
                    if (part.StartsWith("{") && part.EndsWith("}"))
                        values[part.Substring(1, part.Length - 2)] = WebUtility.UrlDecode(segments[i]);
                    else if (!part.Equals(segments[i], StringComparison.OrdinalIgnoreCase))
                        return false;
                }
                return segments.Length == parts.Length;
            }
        }

        class ListenerRequest : IRequest
        {
            public ListenerRequest(HttpListenerRequest http, string basePath)
            {
                Verb = http.HttpMethod.ToUpperInvariant();
                PathInfo = http.Url.AbsolutePath.Substring(basePath.Length);
                QueryString = http.QueryString;
            }
            public string Verb { get; private set; }
            public string PathInfo { get; private set; }
            public NameValueCollection QueryString { get; private set; }
        }

        class ListenerResponse : IResponse
        {
            public ListenerResponse(HttpListenerResponse http)
            {
                Http = http;
                StatusCode = 200;
            }
            public HttpListenerResponse Http { get; private set; }
            public int StatusCode { get; set; }
            public string ContentType { get; set; }
        }
    }

    /// <summary>A JSON web service client for the given base URI.</summary>
    public class JsonServiceClient
    {
        public JsonServiceClient(string baseUri)
        {
            BaseUri = baseUri;
        }

        public string BaseUri { get; set; }
    }
}
