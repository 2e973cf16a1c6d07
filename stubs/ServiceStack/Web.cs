// Stand-in for ServiceStack.Web (not served on NuGet here): the request and response the services
// see, on System.Net.HttpListener.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;

namespace ServiceStack.Web
{
    public interface IRequest
    {
        string Verb { get; }
        string PathInfo { get; }
        string AbsoluteUri { get; }
        NameValueCollection QueryString { get; }
        NameValueCollection FormData { get; }
        NameValueCollection Headers { get; }
        IDictionary<string, Cookie> Cookies { get; }
        string RemoteIp { get; }
        IHttpFile[] Files { get; }
        string ContentType { get; }
        Stream InputStream { get; }
        string ResponseContentType { get; set; }
        string OperationName { get; set; }
        object Dto { get; set; }
        Dictionary<string, object> Items { get; }
        IResponse Response { get; }
    }

    public interface IResponse
    {
        int StatusCode { get; set; }
        string ContentType { get; set; }
        Stream OutputStream { get; }
        bool IsClosed { get; }
        void AddHeader(string name, string value);
        void SetCookie(Cookie cookie);
        /// <summary>A cookie that lasts as long as the browser session.</summary>
        void SetSessionCookie(string name, string value);
        void DeleteCookie(string name);
        void Redirect(string url);
        void EndRequest();
    }

    /// <summary>A file of a multipart/form-data request.</summary>
    public interface IHttpFile
    {
        string Name { get; }
        string FileName { get; }
        long ContentLength { get; }
        string ContentType { get; }
        Stream InputStream { get; }
        /// <summary>Copies the file's content into the stream.</summary>
        void WriteTo(Stream stream);
    }

    /// <summary>An attribute on a request DTO or service that runs before the service.</summary>
    public interface IHasRequestFilter
    {
        void RequestFilter(IRequest req, IResponse res, object requestDto);
    }

    public interface IHasResponseFilter
    {
        void ResponseFilter(IRequest req, IResponse res, object response);
    }

    /// <summary>A result that writes its own body.</summary>
    public interface IStreamWriter
    {
        void WriteTo(Stream responseStream);
    }

    /// <summary>A result that sets response headers, e.g. Content-Type.</summary>
    public interface IHasOptions
    {
        IDictionary<string, string> Options { get; }
    }

    class HttpFile : IHttpFile
    {
        public string Name { get; set; }
        public string FileName { get; set; }
        public long ContentLength { get { return InputStream.Length; } }
        public string ContentType { get; set; }
        public Stream InputStream { get; set; }

        public void WriteTo(Stream stream)
        {
            InputStream.Position = 0;
            InputStream.CopyTo(stream);
        }
    }

    class ListenerRequest : IRequest
    {
        public ListenerRequest(HttpListenerContext context, string basePath, ListenerResponse response)
        {
            var http = context.Request;
            Verb = http.HttpMethod.ToUpperInvariant();
            PathInfo = http.Url.AbsolutePath.Substring(basePath.Length);
            AbsoluteUri = http.Url.AbsoluteUri;
            QueryString = http.QueryString;
            Headers = http.Headers;
            Cookies = new Dictionary<string, Cookie>();
            foreach (Cookie c in http.Cookies)
                Cookies[c.Name] = c;
            RemoteIp = http.RemoteEndPoint.Address.ToString();
            ContentType = http.ContentType;
            Items = new Dictionary<string, object>();
            Response = response;
            var body = new MemoryStream();
            if (http.HasEntityBody)
                http.InputStream.CopyTo(body);
            body.Position = 0;
            InputStream = body;
            FormData = new NameValueCollection();
            Files = new IHttpFile[0];
            if (ContentType != null && ContentType.StartsWith("application/x-www-form-urlencoded"))
                FormData = System.Web.HttpUtility.ParseQueryString(new StreamReader(body).ReadToEnd());
            else if (ContentType != null && ContentType.StartsWith("multipart/form-data"))
                ReadMultipart(body.ToArray(), ContentType.Split(new[] { "boundary=" }, StringSplitOptions.None)[1].Trim('"'));
            body.Position = 0;
        }

        /// <summary>Splits a multipart body into form fields and files.</summary>
        void ReadMultipart(byte[] body, string boundary)
        {
            var latin = System.Text.Encoding.GetEncoding("ISO-8859-1");
            var text = latin.GetString(body);
            var files = new List<IHttpFile>();
            foreach (var part in text.Split(new[] { "--" + boundary }, StringSplitOptions.None).Skip(1))
            {
                int headerEnd = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (headerEnd < 0)
                    continue;
                string headers = part.Substring(0, headerEnd);
                string content = part.Substring(headerEnd + 4);
                if (content.EndsWith("\r\n"))
                    content = content.Substring(0, content.Length - 2);
                string name = HeaderValue(headers, "name"), fileName = HeaderValue(headers, "filename");
                if (fileName == null)
                {
                    FormData[name] = System.Text.Encoding.UTF8.GetString(latin.GetBytes(content));
                    continue;
                }
                var typeLine = headers.Split('\n').FirstOrDefault(l => l.Trim().StartsWith("Content-Type:", StringComparison.OrdinalIgnoreCase));
                files.Add(new HttpFile { Name = name, FileName = fileName, ContentType = typeLine == null ? null : typeLine.Split(':')[1].Trim(), InputStream = new MemoryStream(latin.GetBytes(content)) });
            }
            Files = files.ToArray();
        }

        /// <summary>A parameter of the Content-Disposition header, quoted or not.</summary>
        static string HeaderValue(string headers, string key)
        {
            var disposition = headers.Split('\n').FirstOrDefault(l => l.Trim().StartsWith("Content-Disposition:", StringComparison.OrdinalIgnoreCase)) ?? "";
            var parameter = disposition.Split(';').Select(p => p.Trim()).FirstOrDefault(p => p.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase));
            return parameter == null ? null : parameter.Substring(key.Length + 1).Trim().Trim('"');
        }

        public string Verb { get; private set; }
        public string PathInfo { get; set; }
        public string AbsoluteUri { get; private set; }
        public NameValueCollection QueryString { get; private set; }
        public NameValueCollection FormData { get; private set; }
        public NameValueCollection Headers { get; private set; }
        public IDictionary<string, Cookie> Cookies { get; private set; }
        public string RemoteIp { get; private set; }
        public IHttpFile[] Files { get; private set; }
        public string ContentType { get; private set; }
        public Stream InputStream { get; private set; }
        public string ResponseContentType { get; set; }
        public string OperationName { get; set; }
        public object Dto { get; set; }
        public Dictionary<string, object> Items { get; private set; }
        public IResponse Response { get; private set; }
    }

    class ListenerResponse : IResponse
    {
        /// <summary>
        /// The body is kept in this memory stream and reaches the client only when EndRequest
        /// copies it out with Content-Length set from its length. ServiceStack's HttpListener
        /// response writes to the listener's output stream as it goes instead.
        /// </summary>
        readonly MemoryStream body = new MemoryStream();

        public ListenerResponse(HttpListenerResponse http)
        {
            Http = http;
            StatusCode = 200;
        }

        public HttpListenerResponse Http { get; private set; }
        public int StatusCode { get; set; }
        public string ContentType { get; set; }
        public Stream OutputStream { get { return body; } }
        public bool IsClosed { get; private set; }

        public void AddHeader(string name, string value)
        {
            if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                ContentType = value;
            else
                Http.AddHeader(name, value);
        }

        /// <summary>One Set-Cookie header a cookie (AppendCookie folds them all into one).</summary>
        public void SetCookie(Cookie cookie)
        {
            Http.Headers.Add("Set-Cookie", cookie.Name + "=" + cookie.Value + "; Path=" + cookie.Path
                + (cookie.Expires == DateTime.MinValue ? "" : "; Expires=" + cookie.Expires.ToUniversalTime().ToString("R")));
        }

        public void SetSessionCookie(string name, string value)
        {
            SetCookie(new Cookie(name, value, "/"));
        }

        public void DeleteCookie(string name)
        {
            SetCookie(new Cookie(name, "", "/") { Expires = DateTime.UtcNow.AddDays(-1) });
        }

        public void Redirect(string url)
        {
            StatusCode = 302;
            Http.RedirectLocation = url;
            EndRequest();
        }

        /// <summary>Ends a response that was written straight to the listener.</summary>
        public void Close()
        {
            IsClosed = true;
            try { Http.Close(); } catch (Exception) { }
        }

        /// <summary>Sends what was written so far; nothing more is written after it.</summary>
        public void EndRequest()
        {
            if (IsClosed)
                return;
            IsClosed = true;
            Http.StatusCode = StatusCode;
            if (ContentType != null)
                Http.ContentType = ContentType;
            Http.ContentLength64 = body.Length;
            body.Position = 0;
            body.CopyTo(Http.OutputStream);
            Http.Close();
        }
    }
}
