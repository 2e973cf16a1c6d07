/*
 * Registers the calling host as an HTTP subscriber of a channel in Redis and keeps a registry of
 * channels that have subscribers, announcing each new channel on the "subscription" channel.
 */
using System;
using System.Linq;
using Norvitro.DataPlatform.API.Types;
using ServiceStack;
using ServiceStack.Auth;
using ServiceStack.Redis;
using ServiceStack.Redis.Generic;



namespace Norvitro.DataPlatform.API.Services
{
    [Route("/subscribe")]
    [Route("/subscribe/{channel*}")]
    public class SubscriberRequest
    {
        public string channel { get; set; }
        public string ip { get; set; }
        public string port { get; set; }
        public string path { get; set; }

    }//eof class

 




    public class SubscribeService : TorrozaService
    {
        [AddHeader(ContentType = "application/json")]
        public object Any(SubscriberRequest request)
        {
            // set default localhost 


            string ip = Request.RemoteIp;
            // The IPv6 loopback is recorded as localhost, so local callers are stored under that
            // name.
            if (ip == "::1") // IPv6 loopback
            {
                ip = "localhost";
            }

            if (string.IsNullOrEmpty(request.channel))
                return null;

            using (var redis = Redis)
            {

                try
                {
                    var list_subscribers = redis.As<HttpSubscriber>();

                    // Subscribers of a channel are kept in the Redis list "subscribers:<channel>";
                    // an entry is added only when none has the same ip, so a later call from that
                    // host with another port leaves the first entry unchanged.
                    var channel = list_subscribers.Lists["subscribers:" + request.channel] ;
                    if ( channel.Where(a => a.ip == ip ).Count() == 0)
                        channel.Add(new HttpSubscriber { channel = request.channel, port = request.port, ip = ip});

                    // generate list of channels that have subscribers this is more like a register

                   var _typedchannels = redis.As<string>();
                    // Each channel name appears once in "subscription:channels"; only the first
                    // subscriber of a channel triggers the announcement.
                    var _channels =_typedchannels.Lists["subscription:channels"];
                    if (!_channels.Contains(request.channel))
                    {
                        _channels.Add(request.channel);
                        redis.PublishMessage("subscription", request.channel); // publish to subscribers so they can subscribe
                        // to this channel if they so choose
                    }


                    // An empty string means success; an empty channel returns null before Redis is
                    // touched.
                    return "";

                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }//eol


        }//eof ANY

    }//eof class

}//eof namesapce
