/*
 * Delivers messages to a subscriber by HTTP POST, starting a new thread for each send so the
 * caller does not wait. On the first send with url unset, the target is built from ip, port and
 * path, switched to https when useHttps is set, and kept in url for later sends. The string
 * overload first posts a fixed "hello world" body and then the message. The object overload posts
 * the message as JSON. Failures in either overload are only logged.
 */
using System;
using ServiceStack;
using System.Threading;

namespace Norvitro.DataPlatform.API.Types
{
    public class HttpSubscriber: Subscriber, ISubscriber
    {
        #region Properties
        /// <summary>
        /// Hides the base Id, which returns "0"; through a Subscriber-typed reference the base
        /// value is still returned. Example: ip host1, port 80 and path hook give "host1:80/hook".
        /// </summary>
        public new string Id { get { return "{0}:{1}/{2}".Fmt(ip, port, path); } }

        public string url { get; set; }
        public string ip { get; set; }
        public string port { get; set; }
        public string path { get; set; }
        public bool useHttps { get; set; } 
        #endregion

        public HttpSubscriber()
        {
            port = "80";
            DateSubscribed = DateTime.UtcNow;
        }

        public override void Send(String message)
        {
            // ignore if null
            if (string.IsNullOrEmpty(message))
                return;

            // There is no pooling or ordering, so two quick sends may reach the target in either
            // order.
            new Thread(() =>
            {
                try
                {
                    if(string.IsNullOrEmpty(url))
                    {
                        // url is built only while it is empty; once set, later changes to ip,
                        // port, path or useHttps have no effect on where messages go.
                        url = "http://{0}:{1}/{2}".Fmt(ip, port, path);
                        if (useHttps) url = url.Replace("http:", "https:");
                    }

                    // Both posts go to the same url and their responses are ignored; if the ping
                    // throws, the message post is skipped and only the error is logged.
                    var ping = url.PostStringToUrl("hello world", "text/json", "*/*");
                    var response = url.PostStringToUrl(message, "text/json", "*/*");
                }
                // a failed post is logged: thrown on this thread it would end the process
                catch (Exception ex) { ServiceStack.Logging.LogManager.GetLogger(GetType()).Error("error posting to " + url, ex); }

            }).Start();
        }

        public override void Send(object message)
        {
            // ignore if null
            if (message == null)
                return;

            new Thread(() =>
            {
                try
                {
                    if (string.IsNullOrEmpty(url))
                    {
                        url = "http://{0}:{1}/{2}".Fmt(ip, port, path);
                        if (useHttps) url = url.Replace("http:", "https:");
                    }

                    // PostJsonToUrl serializes the object to JSON before posting it.
                    var response = url.PostJsonToUrl(message);
                }
                catch (Exception ex) { ServiceStack.Logging.LogManager.GetLogger(GetType()).Error("error posting to " + url, ex); }

            }).Start();
        }
    }
}
