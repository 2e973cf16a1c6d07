/*
 * Response whose payload and links are both lists of RelationLink, and which can be rendered as a
 * syndication feed. Title becomes the feed title, and each payload link becomes one feed item
 * through the base class's BuildSyndicationItem. GetSyndicationLinks hands Links on, substituting
 * an empty list for null.
 */
using Norvitro.DataPlatform.API.CustomFormats.Syndication;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel.Syndication;
using Norvitro.DataPlatform.API.Types;

namespace Norvitro.DataPlatform.API.Types
{
    [DataContract]
    public class DefaultResponse : BDOresponse,  ISyndicatableResponse
    {
        [DataMember]
        public List<RelationLink> Payload { get; set; }

        [DataMember]
        public List<RelationLink> Links { get; set; }

        public string Title { get; set; }

        public DefaultResponse()
        {
            metadata.Version = 100;
        }        

        public override object GetPayload()
        {
            // Returns null rather than the base class's empty object. The data is serialized
            // through the Payload member instead.
            return null;
        }

        public void UpdateSyndicationFeed(ref SyndicationFeed feed)
        {            
                feed.Title = new TextSyndicationContent(this.Title);            
        }

        public List<RelationLink> GetSyndicationLinks()
        {
            // Returns the Links list itself, so a caller that changes it changes this response.
            return Links!=null ? Links : new List<RelationLink>();
        }

        public List<SyndicationItem> GetSyndicationItems()
        {
            var items = new List<SyndicationItem>();
            if (this.Payload != null && this.Payload.Count > 0)
            {
                this.Payload.ForEach(item => items.Add(base.BuildSyndicationItem(item)));
            }
            return items;
        }
    }

}
