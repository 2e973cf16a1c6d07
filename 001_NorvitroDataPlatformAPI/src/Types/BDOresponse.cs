/*
 * Base response type that carries a metadata dictionary next to a payload, with helpers that fill
 * metadata entries and OpenSearch paging. BDOmeta is a case-insensitive dictionary whose
 * constructor adds "version" and "opensearch" entries. Its Version and OpenSearch properties read
 * and write those entries, so AddOpenSearch and AddPaging replace the "opensearch" value.
 * Subclasses override GetPayload and use BuildSyndicationItem to turn links into feed items.
 */
using Norvitro.DataPlatform.API.CustomFormats.Syndication;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel.Syndication;
using System.Xml.Serialization;

namespace Norvitro.DataPlatform.API.Types
{
    /// <summary>
    /// KnownType lists the types that can appear among the object-typed metadata values, so the
    /// data contract serializer can write and read them.
    /// </summary>
    [KnownType(typeof(BDOmeta))]
    [KnownType(typeof(OpenSearch))]
    [KnownType(typeof(SerialPair<string, object>))]
    [Serializable]
    [DataContract]
    public abstract class BDOresponse : IBDOreponse
    {
        [DataMember]
        public BDOmeta metadata{get;set;}

        public BDOresponse()
        {
            // The BDOmeta constructor sets version 0, and every response raises it to 100 here.
            this.metadata = new BDOmeta { Version = 100 };
        }

        public virtual object GetPayload()
        {
            return new object();
        }

        /// <summary>
        /// Keys compare case-insensitively, so AddMeta("Version", 2) overwrites the version entry.
        /// A null metadata is recreated first.
        /// </summary>
        public void AddMeta(string key, object v)
        {
            if(this.metadata == null)this.metadata = new BDOmeta();
            if (metadata.ContainsKey(key))metadata[key] = v;
            else
                metadata.Add(key, v);
        }

        public void AddOpenSearch(OpenSearch openSearch)
        {
            // Unlike AddMeta, this method and AddPaging expect metadata to be non-null.
            metadata.OpenSearch = openSearch;            
        }

        

        public void AddPaging(int total, int currentIndex, int itemsPerPage)
        {
            metadata.OpenSearch = new OpenSearch()
            {
                totalResults = total,
                startIndex = currentIndex,
                itemsPerPage = itemsPerPage
            };
        }


        protected SyndicationItem BuildSyndicationItem(RelationLink item)
        {
            SyndicationItem syndItem = new SyndicationItem(item.title, ".", null);
            syndItem.Links.Add(AtomFormatter.GetLink(item.url, item.title, true));
            return syndItem;
        }

        public static string payloadformat = "application/vnd.vizrt.payload+xml";
        public static XmlSerializer xmls = new XmlSerializer(typeof(VizPayload), "http://www.vizrt.com/types");

    }

    [Serializable]
    [CollectionDataContract(Name = "metadata", ItemName = "field", KeyName = "name")]
    public class BDOmeta : Dictionary<string, object>, ISerializable
    {
        public BDOmeta()
            : base(StringComparer.OrdinalIgnoreCase)
        {
            this.Add("version", 0);
            this.Add("opensearch", new OpenSearch());
        }

        public int Version
        {
            // Convert.ToInt32 also accepts a boxed long or a numeric string stored under
            // "version", where an (int) cast would throw.
            get { return Convert.ToInt32(this["version"]); }
            set { this["version"] = value; }
        }

        public OpenSearch OpenSearch
        {
            // Throws InvalidCastException if AddMeta stored anything other than an OpenSearch
            // under this key.
            get { return (OpenSearch) this["opensearch"]; }
            set { this["opensearch"] = value; }
        }
        public string Url { get; set; }
    }


    
}
