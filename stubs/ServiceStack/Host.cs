// Stand-in for ServiceStack's self-hosting web service framework (AppHostHttpListenerBase,
// ServiceStackHost, [Route], request/response DTOs, formats, filters), which is not served on NuGet
// here. It runs on System.Net.HttpListener and uses the real ServiceStack.Text for JSON.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Funq;
using ServiceStack.Caching;
using ServiceStack.Text;
using ServiceStack.Web;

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
        public HostConfig()
        {
            WebHostPhysicalPath = AppContext.BaseDirectory;
        }

        /// <summary>Error replies carry the exception's stack trace.</summary>
        public bool DebugMode { get; set; }
        /// <summary>The public base URL of the host; Start sets it when empty.</summary>
        public string WebHostUrl { get; set; }
        /// <summary>The folder "~" paths resolve against.</summary>
        public string WebHostPhysicalPath { get; set; }
    }

    public interface IPlugin
    {
        void Register(IAppHost appHost);
    }

    public interface IAppHost
    {
        Container Container { get; }
        HostConfig Config { get; }
        List<IPlugin> Plugins { get; }
        List<Action<IRequest, IResponse, object>> GlobalRequestFilters { get; }
        List<Action<IRequest, IResponse, object>> GlobalResponseFilters { get; }
        /// <summary>Serves a path that no route of a service holds (e.g. the sign-in stand-in).</summary>
        void RegisterHandler(string path, Func<IRequest, IResponse, object> handler);
    }

    public delegate void StreamSerializerDelegate(IRequest request, object response, Stream stream);
    public delegate object StreamDeserializerDelegate(Type type, Stream stream);

    /// <summary>The reply formats beside JSON, by content type or short name ("atom").</summary>
    public class ContentTypes
    {
        internal readonly Dictionary<string, StreamSerializerDelegate> Serializers = new Dictionary<string, StreamSerializerDelegate>(StringComparer.OrdinalIgnoreCase);

        public void Register(string contentType, StreamSerializerDelegate serializer, StreamDeserializerDelegate deserializer)
        {
            // The deserializer is dropped here, so request bodies in a registered format are never
            // read with it. ServiceStack also uses it to read request DTOs sent in that content
            // type.
            Serializers[contentType] = serializer;
        }

        /// <summary>The content type of a format: itself, else the one registered with the same serializer ("atom" gives application/atom+xml), else application/{name}.</summary>
        internal string ContentTypeOf(string format)
        {
            if (format.Contains("/"))
                return format;
            var serializer = Serializers[format];
            return Serializers.Where(s => s.Value == serializer && s.Key.Contains("/")).Select(s => s.Key).FirstOrDefault() ?? "application/" + format;
        }
    }

    /// <summary>The operations the host serves.</summary>
    public class ServiceMetadata
    {
        public List<Operation> Operations { get; } = new List<Operation>();
    }

    /// <summary>A service's request DTO with its reply type: what the host serves.</summary>
    public class Operation
    {
        public Type ServiceType { get; set; }
        public Type RequestType { get; set; }
        public Type ResponseType { get; set; }
    }

    public static class HostContext
    {
        public static HostConfig Config { get { return ServiceStackHost.Instance.Config; } }
        public static ServiceMetadata Metadata { get { return ServiceStackHost.Instance.Metadata; } }
        public static Container Container { get { return ServiceStackHost.Instance.Container; } }
        public static T Resolve<T>() { return ServiceStackHost.Instance.Container.Resolve<T>(); }
    }

    public abstract class ServiceStackHost : IAppHost, IDisposable
    {
        static readonly string[] Verbs = { "GET", "POST", "PUT", "DELETE", "PATCH", "ANY" };
        readonly Assembly[] assemblies;
        readonly List<RestRoute> routes = new List<RestRoute>();
        readonly Dictionary<string, Func<IRequest, IResponse, object>> handlers = new Dictionary<string, Func<IRequest, IResponse, object>>(StringComparer.OrdinalIgnoreCase);
        ICacheClient defaultCache;

        protected ServiceStackHost(string serviceName, params Assembly[] assembliesWithServices)
        {
            assemblies = assembliesWithServices;
            Container = new Container();
            Config = new HostConfig();
            ContentTypes = new ContentTypes();
            Plugins = new List<IPlugin>();
            GlobalRequestFilters = new List<Action<IRequest, IResponse, object>>();
            GlobalResponseFilters = new List<Action<IRequest, IResponse, object>>();
            Metadata = new ServiceMetadata();
        }

        static readonly System.Threading.AsyncLocal<ServiceStackHost> current = new System.Threading.AsyncLocal<ServiceStackHost>();
        static readonly List<ServiceStackHost> initialised = new List<ServiceStackHost>();

        /// <summary>The host serving the current request, else the host last initialised and not yet disposed.</summary>
        public static ServiceStackHost Instance
        {
            get
            {
                lock (initialised)
                    return current.Value ?? initialised.LastOrDefault();
            }
        }

        public Container Container { get; private set; }
        public HostConfig Config { get; private set; }
        public ContentTypes ContentTypes { get; private set; }
        public List<IPlugin> Plugins { get; private set; }
        public List<Action<IRequest, IResponse, object>> GlobalRequestFilters { get; private set; }
        public List<Action<IRequest, IResponse, object>> GlobalResponseFilters { get; private set; }
        public ServiceMetadata Metadata { get; private set; }

        public abstract void Configure(Container container);

        public void SetConfig(HostConfig config)
        {
            Config = config;
        }

        public void RegisterHandler(string path, Func<IRequest, IResponse, object> handler)
        {
            handlers["/" + path.Trim('/')] = handler;
        }

        public ICacheClient GetCacheClient()
        {
            return Container.TryResolve<ICacheClient>() ?? (defaultCache = defaultCache ?? new MemoryCacheClient());
        }

        /// <summary>The file path of a virtual path under the web root ("~/x" or "x").</summary>
        public string ResolvePhysicalPath(string virtualPath, IRequest request)
        {
            return Path.Combine(Config.WebHostPhysicalPath, (virtualPath ?? "").TrimStart('~', '/'));
        }

        /// <summary>Finds the services of the scanned assemblies and their routes, runs Configure, then registers the plugins.</summary>
        public virtual ServiceStackHost Init()
        {
            // Several initialised hosts are kept in a list here, and Instance gives the one
            // serving the current request. ServiceStack allows one host per AppDomain, and its
            // Init throws when another host was already initialised.
            lock (initialised)
                initialised.Add(this);
            foreach (var type in assemblies.SelectMany(a => a.GetTypes()).Where(t => typeof(Service).IsAssignableFrom(t) && !t.IsAbstract && !t.IsGenericTypeDefinition))
            {
                Container.RegisterAutoWiredType(type);
                foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance))
                {
                    var ps = method.GetParameters();
                    if (ps.Length != 1 || !Verbs.Contains(method.Name.ToUpperInvariant()) || !ps[0].ParameterType.IsClass || ps[0].ParameterType == typeof(string))
                        continue;
                    var requestType = ps[0].ParameterType;
                    var declared = requestType.GetCustomAttributes(typeof(RouteAttribute), true).Cast<RouteAttribute>().ToList();
                    if (!Metadata.Operations.Any(o => o.RequestType == requestType))
                        Metadata.Operations.Add(new Operation { ServiceType = type, RequestType = requestType, ResponseType = method.ReturnType });
                    // Beside the declared routes, only /json/reply/{RequestName} is added here.
                    // ServiceStack also serves its predefined reply and oneway paths for the other
                    // built-in formats.
                    foreach (var route in declared.Concat(new[] { new RouteAttribute("/json/reply/" + requestType.Name) }))
                        routes.Add(new RestRoute(route, type, method));
                }
            }
            Configure(Container);
            foreach (var plugin in Plugins.ToList())
                plugin.Register(this);
            return this;
        }

        public virtual void Stop() { }

        public void Dispose()
        {
            Stop();
            lock (initialised)
                initialised.Remove(this);
        }

        /// <summary>The route of a request DTO filled with its values, e.g. /api/x/{Id} for Id=5 gives /api/x/5.</summary>
        internal static string RouteOf(object dto)
        {
            var route = dto.GetType().GetCustomAttributes(typeof(RouteAttribute), true).Cast<RouteAttribute>().First();
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var path = System.Text.RegularExpressions.Regex.Replace(route.Path, @"\{(\w+)\*?\}", m =>
            {
                used.Add(m.Groups[1].Value);
                var p = dto.GetType().GetProperty(m.Groups[1].Value);
                return p == null ? "" : Uri.EscapeDataString((p.GetValue(dto) ?? "").ToString());
            });
            var query = dto.GetType().GetProperties().Where(p => !used.Contains(p.Name) && p.GetValue(dto) != null)
                .Select(p => p.Name + "=" + Uri.EscapeDataString(p.GetValue(dto).ToString())).ToList();
            return path + (query.Count > 0 ? "?" + string.Join("&", query) : "");
        }

        /// <summary>Handles one request: route, DTO, filters, service, reply.</summary>
        internal void Handle(IRequest req, IResponse res)
        {
            current.Value = this;
            try
            {
                string path = req.PathInfo;
                var ext = Path.GetExtension(path);
                if (ext.Length > 1 && ContentTypes.Serializers.ContainsKey(ext.Substring(1)))
                {
                    req.ResponseContentType = ext.Substring(1);
                    path = path.Substring(0, path.Length - ext.Length);
                    ((ListenerRequest)req).PathInfo = path;
                }
                else
                {
                    var format = req.QueryString["format"];
                    var accept = (req.Headers["Accept"] ?? "").Split(',').Select(a => a.Split(';')[0].Trim()).FirstOrDefault(a => ContentTypes.Serializers.ContainsKey(a));
                    req.ResponseContentType = format != null && ContentTypes.Serializers.ContainsKey(format) ? format : accept ?? "application/json";
                }
                Func<IRequest, IResponse, object> handler;
                if (handlers.TryGetValue(path.TrimEnd('/'), out handler))
                {
                    WriteResult(req, res, handler(req, res), null);
                    return;
                }
                Dictionary<string, string> pathValues = null;
                var route = routes.FirstOrDefault(r => r.Matches(req.Verb, path, out pathValues));
                if (route == null)
                {
                    res.StatusCode = 404;
                    WriteText(res, "text/plain", "Handler for Request not found: " + req.Verb + " " + path);
                    return;
                }
                object dto = CreateRequest(route.RequestType, pathValues, req);
                req.Dto = dto;
                req.OperationName = route.RequestType.Name;
                foreach (var filter in GlobalRequestFilters)
                    filter(req, res, dto);
                var attributes = route.RequestType.GetCustomAttributes(true).Concat(route.ServiceType.GetCustomAttributes(true)).Concat(route.Method.GetCustomAttributes(true)).ToList();
                foreach (var attribute in attributes)
                {
                    if (res.IsClosed)
                        return;
                    if (attribute is IHasRequestFilter)
                        ((IHasRequestFilter)attribute).RequestFilter(req, res, dto);
                }
                if (res.IsClosed)
                    return;
                // The service is built with Activator and then autowired, not resolved from the
                // container, so the RegisterAutoWiredType entry made in Init and any other
                // registration for the service type go unused. ServiceStack creates services
                // through the container.
                var service = (Service)Activator.CreateInstance(route.ServiceType);
                service.Request = req;
                service.Response = res;
                Container.AutoWire(service);
                object result;
                using (service)
                    result = route.Method.Invoke(service, new[] { dto });
                foreach (var attribute in attributes.OfType<IHasResponseFilter>())
                    attribute.ResponseFilter(req, res, result);
                WriteResult(req, res, route.Method.ReturnType == typeof(void) ? null : result, dto);
            }
            catch (Exception ex)
            {
                if (ex is TargetInvocationException && ex.InnerException != null)
                    ex = ex.InnerException;
                if (res.IsClosed)
                    return;
                var httpError = ex as HttpError;
                res.StatusCode = httpError != null ? httpError.Status : ex is ArgumentException || ex is FormatException ? 400 : ex is UnauthorizedAccessException ? 401 : 500;
                var status = new ResponseStatus { ErrorCode = ex.GetType().Name, Message = ex.Message, StackTrace = Config.DebugMode ? ex.StackTrace : null };
                // Errors are always written here as JSON, whatever format the request asked for.
                // ServiceStack writes the error response in the requested format.
                WriteText(res, "application/json", JsonSerializer.SerializeToString(new ErrorResponse { ResponseStatus = status }));
            }
        }

        void WriteResult(IRequest req, IResponse res, object result, object dto)
        {
            if (res.IsClosed)
                return;
            foreach (var filter in GlobalResponseFilters)
                filter(req, res, result);
            var httpResult = result as HttpResult;
            if (httpResult != null)
            {
                res.StatusCode = (int)httpResult.StatusCode;
                foreach (var header in httpResult.Headers)
                    res.AddHeader(header.Key, header.Value);
                if (httpResult.ContentType != null)
                    res.ContentType = httpResult.ContentType;
                result = httpResult.Response;
            }
            var options = result as IHasOptions;
            if (options != null)
                foreach (var option in options.Options)
                    res.AddHeader(option.Key, option.Value);
            if (result == null)
            {
                if (httpResult == null)
                    res.StatusCode = 204;
                res.EndRequest();
                return;
            }
            if (result is IStreamWriter)
                ((IStreamWriter)result).WriteTo(res.OutputStream);
            else if (result is Stream)
                ((Stream)result).CopyTo(res.OutputStream);
            else if (result is FileInfo)
                using (var file = ((FileInfo)result).OpenRead())
                    file.CopyTo(res.OutputStream);
            else if (result is byte[])
                res.OutputStream.Write((byte[])result, 0, ((byte[])result).Length);
            else if (result is string && (httpResult != null || res.ContentType != null))
                WriteText(res, res.ContentType ?? "text/plain", (string)result, false);
            else
            {
                StreamSerializerDelegate serializer;
                if (ContentTypes.Serializers.TryGetValue(req.ResponseContentType ?? "", out serializer))
                {
                    res.ContentType = res.ContentType ?? ContentTypes.ContentTypeOf(req.ResponseContentType);
                    serializer(req, result, res.OutputStream);
                }
                else
                    WriteText(res, res.ContentType ?? "application/json", JsonSerializer.SerializeToString(result, result.GetType()), false);
            }
            res.EndRequest();
        }

        static void WriteText(IResponse res, string contentType, string text, bool end = true)
        {
            res.ContentType = contentType.Contains("charset") ? contentType : contentType + "; charset=utf-8";
            var bytes = Encoding.UTF8.GetBytes(text);
            res.OutputStream.Write(bytes, 0, bytes.Length);
            if (end)
                res.EndRequest();
        }

        /// <summary>Fills the request DTO from the JSON body, then the form, the query string and the path.</summary>
        static object CreateRequest(Type type, Dictionary<string, string> pathValues, IRequest req)
        {
            string body = req.ContentType != null && req.ContentType.StartsWith("application/json") ? new StreamReader(req.InputStream).ReadToEnd() : "";
            req.InputStream.Position = 0;
            object dto = body.Length > 0 ? JsonSerializer.DeserializeFromString(body, type) : Activator.CreateInstance(type);
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            AddAll(values, req.FormData);
            AddAll(values, req.QueryString);
            foreach (var kv in pathValues)
                values[kv.Key] = kv.Value;
            foreach (var p in type.GetProperties().Where(p => p.CanWrite && values.ContainsKey(p.Name)))
            {
                string value = values[p.Name];
                var target = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
                p.SetValue(dto, p.PropertyType == typeof(string) ? value
                    : target.IsGenericType && !value.StartsWith("[") ? TypeSerializer.DeserializeFromString("[" + value + "]", p.PropertyType)
                    : TypeSerializer.DeserializeFromString(value, p.PropertyType));
            }
            return dto;
        }

        static void AddAll(Dictionary<string, string> values, NameValueCollection collection)
        {
            foreach (string key in collection.AllKeys.Where(k => k != null))
                values[key] = collection[key];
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
                        values[part.Substring(1, part.Length - 3)] = WebUtility.UrlDecode(string.Join("/", segments.Skip(i)));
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

        class ErrorResponse
        {
            public ResponseStatus ResponseStatus { get; set; }
        }
    }

    /// <summary>Hosts the services on System.Net.HttpListener.</summary>
    public abstract class AppHostHttpListenerBase : ServiceStackHost
    {
        HttpListener listener;
        string basePath = "";

        protected AppHostHttpListenerBase(string serviceName, params Assembly[] assembliesWithServices)
            : base(serviceName, assembliesWithServices) { }

        public new virtual AppHostHttpListenerBase Init()
        {
            base.Init();
            return this;
        }

        /// <summary>Listens on urlBase, e.g. "http://*:9092/"; repeated slashes in the path are folded.</summary>
        public virtual AppHostHttpListenerBase Start(string urlBase)
        {
            var uri = new Uri(urlBase.Replace("://*", "://localhost").Replace("://+", "://localhost"));
            basePath = ("/" + string.Join("/", uri.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))).TrimEnd('/');
            string prefix = urlBase.Substring(0, urlBase.IndexOf('/', urlBase.IndexOf("//") + 2)) + basePath + "/";
            if (string.IsNullOrEmpty(Config.WebHostUrl))
                Config.WebHostUrl = uri.GetLeftPart(UriPartial.Authority) + basePath;
            listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Task.Run(Listen);
            return this;
        }

        public override void Stop()
        {
            if (listener != null && listener.IsListening)
                listener.Stop();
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
                _ = Task.Run(() =>
                {
                    var res = new ListenerResponse(context.Response);
                    Handle(new ListenerRequest(context, basePath, res), res);
                });
            }
        }
    }

    /// <summary>A JSON web service client for the given base URI.</summary>
    public class JsonServiceClient
    {
        /// <summary>
        /// Only the base URI and the request filter are held here. ServiceStack's JsonServiceClient
        /// also sends requests (Get, Post, Send and the like), which this class has no methods for.
        /// </summary>
        public JsonServiceClient(string baseUri)
        {
            BaseUri = baseUri;
        }

        public string BaseUri { get; set; }

        /// <summary>Runs on each request before it is sent, e.g. to add cookies.</summary>
        public Action<HttpWebRequest> RequestFilter { get; set; }
    }
}
