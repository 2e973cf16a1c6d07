/*
 * Publishes the request's message on a Redis channel and returns what PublishMessage reports, sent
 * as JSON.
 */
using Norvitro.DataPlatform.API.Types;
using ServiceStack;
using System;

namespace Norvitro.DataPlatform.API.Services
{
    [Route("/publishtest")]
    [Route("/publishtest/{channel*}")]
    class PublishTestRequest
    {
        public string channel { get; set; }
        public string message { get; set; }

    }//eof class

    class PublishTestService : TorrozaService
    {
        [AddHeader(ContentType = "application/json")]
        public object Any(PublishTestRequest request)
        {
            // A missing channel or message publishes nothing and returns null.
            if (string.IsNullOrEmpty(request.channel) || string.IsNullOrEmpty(request.message))
                return null;

            // The using block disposes the client taken from Redis once the publish returns.
            using (var redis = Redis)
            {
                try
                {
                    return redis.PublishMessage(request.channel, request.message);
                    
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }//eol

        }//eof publish test

    }//eof class
}//eof namespace
