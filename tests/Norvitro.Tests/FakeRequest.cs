using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using ServiceStack.Web;

namespace Norvitro.Tests
{
    /// <summary>A request for code that runs outside the host's pipeline, such as a page.</summary>
    class FakeRequest : IRequest
    {
        public FakeRequest(string absoluteUri, params Cookie[] cookies)
        {
            AbsoluteUri = absoluteUri;
            PathInfo = new System.Uri(absoluteUri).AbsolutePath;
            foreach (var cookie in cookies)
                Cookies[cookie.Name] = cookie;
            // Each request gets its own response, so cookies and redirects set by one handler
            // can't show up on another request.
            Response = new FakeResponse();
        }

        public string Verb { get { return "GET"; } }
        public string PathInfo { get; set; }
        public string AbsoluteUri { get; set; }
        public NameValueCollection QueryString { get; } = new NameValueCollection();
        public NameValueCollection FormData { get; } = new NameValueCollection();
        public NameValueCollection Headers { get; } = new NameValueCollection();
        public IDictionary<string, Cookie> Cookies { get; } = new Dictionary<string, Cookie>();
        public string RemoteIp { get { return "127.0.0.1"; } }
        public IHttpFile[] Files { get { return new IHttpFile[0]; } }
        public string ContentType { get { return null; } }
        /// <summary>
        /// Each read returns a new empty stream, so the body always reads as zero bytes, however
        /// often it is read.
        /// </summary>
        public Stream InputStream { get { return new MemoryStream(); } }
        public string ResponseContentType { get; set; }
        public string OperationName { get; set; }
        public object Dto { get; set; }
        public Dictionary<string, object> Items { get; } = new Dictionary<string, object>();
        public IResponse Response { get; set; }
    }

    class FakeResponse : IResponse
    {
        public int StatusCode { get; set; } = 200;
        public string ContentType { get; set; }
        public Stream OutputStream { get; } = new MemoryStream();
        public bool IsClosed { get; private set; }
        public string RedirectedTo { get; private set; }
        public Dictionary<string, string> Cookies { get; } = new Dictionary<string, string>();
        /// <summary>
        /// Headers are dropped, so nothing about them can be checked afterwards.
        /// </summary>
        public void AddHeader(string name, string value) { }
        /// <summary>
        /// Only the value is kept; expiry, path and other attributes are lost, and setting the same
        /// name again overwrites the value.
        /// </summary>
        public void SetCookie(Cookie cookie) { Cookies[cookie.Name] = cookie.Value; }
        public void SetSessionCookie(string name, string value) { Cookies[name] = value; }
        public void DeleteCookie(string name) { Cookies.Remove(name); }
        /// <summary>
        /// A redirect also marks the response closed, as EndRequest does, so IsClosed shows that
        /// handling stopped either way.
        /// </summary>
        public void Redirect(string url) { RedirectedTo = url; IsClosed = true; }
        public void EndRequest() { IsClosed = true; }
    }
}
