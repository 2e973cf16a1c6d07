/*
 * Paging and search metadata for responses, plus the request types that bind it. OpenSearch holds
 * totals, start index, page size, search terms and syndication items. OpenSearchable creates one
 * lazily and exposes short and long parameter names that all read and write its fields. The
 * description classes describe the search endpoint for XML output.
 */
using Norvitro.DataPlatform.API.CustomFormats.Syndication;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Syndication;
using System.Xml;
using System.Xml.Serialization;

namespace Norvitro.DataPlatform.API.Types
{
    [DataContract]
    public class OpenSearch
    {
        #region MetaData

        [DataMember]
        public int totalResults { get; set; }
        [DataMember]
        public int startIndex { get; set; }
        [DataMember]
        public int itemsPerPage { get; set; }
        [DataMember]
        public int itemsThisPage { get; set; }
[DataMember]
public string searchTerms { get; set; }
        [DataMember]
        public string custom { get; set; }

        [DataMember]
        public string url { get; set; }
        [DataMember]
        public string urlRelationType { get; set; }
        [DataMember]
        public string title { get; set; }

        #endregion

        [DataMember]
        public List<OpenSearchRelationLink> relLinks { get; set; }

        [DataMember()]
        public List<SyndicationItem> syndItems {get;set;}
        
        /// <summary>
        /// Default is true
        /// </summary>
        [DataMember()]
        public bool includeResultObjects { get; set; }  

        /// <summary>
        /// Paging applies only with a positive page size and a non-negative start; count=0 or
        /// start=-1, for example, turns it off.
        /// </summary>
        public bool DoPaging
        {
            get
            {
                return (this.itemsPerPage > 0 && this.startIndex >= 0);                
            }
        }

        /// <summary>
        /// relLinks stays null and itemsThisPage stays 0, while includeResultObjects starts true.
        /// </summary>
        public OpenSearch()
        {
            this.startIndex = this.itemsPerPage = this.totalResults = 0;
            this.syndItems = new List<SyndicationItem>();
            this.includeResultObjects = true;
        }

        /// <summary>
        /// clear =false to append to items array
        /// </summary>
        /// <param name="relLinks"></param>
        /// <param name="clear"></param>
        public void BuildSyndicationItem(List<OpenSearchRelationLink> relLinks, bool clear)
        {
            if (clear)
            {
                this.syndItems.Clear();
            }
            // relLinks and each item's relation must be non-null. Every link becomes one item
            // titled after it, with "." as its content.
            foreach (OpenSearchRelationLink item in relLinks)
            {
                var syndItem = new SyndicationItem(item.relation.title, ".",null);
                syndItem.Links.Add(AtomFormatter.GetLink(item.relation.url, item.relation.title, true));
                this.syndItems.Add(syndItem);
            }
        }

        public void UpdateSyndicationFeed(ref SyndicationFeed feed)
        {
            feed.Title = new TextSyndicationContent(this.title);
        }

    }

    public class OpenSearchRelationLink
    {
        [DataMember]
        public RelationLink relation { get; set; }
        [DataMember]
        public bool down { get; set; }
        public OpenSearchRelationLink()
        {
            this.down = true;
        }
    }

    public class OpenSearchable : CacheableRequest, IOpenSearch
    {
        private OpenSearch _openSearch;
        public OpenSearch openSearch
        {
            get
            {
                // Created on first read, so the alias properties below never meet a null. Reading
                // openSearch on a new request creates an empty one.
                _openSearch = _openSearch == null ? new OpenSearch() : _openSearch;
                return _openSearch;
            }
            set { _openSearch = value; }
        }
        /// <summary>
        /// query and q share searchTerms, count and c share itemsPerPage, and start and s share
        /// startIndex. When both names of a pair are bound, the one set last wins.
        /// </summary>
        public string query { get {return openSearch.searchTerms;} set{openSearch.searchTerms = value;}}
        public string q { get { return openSearch.searchTerms; } set { openSearch.searchTerms = value; } }
        public int count { get { return openSearch.itemsPerPage; } set { openSearch.itemsPerPage = value; } }
        public int c { get { return openSearch.itemsPerPage; } set { openSearch.itemsPerPage = value; } }
        public int start { get { return openSearch.startIndex; } set { openSearch.startIndex = value; } }
        public int s { get { return openSearch.startIndex; } set { openSearch.startIndex = value; } }
        public string fields { get; set; }
        public string abs { get; set; }
    }

    [XmlSerializerFormat]
    [DataContract(Namespace = "http://a9.com/-/spec/opensearch/1.1/")]
    public class OpenSearchDescription
    {
        public OpenSearchDescription()
        {
            this.ShortName = "Torroza DataPlatform Search";
            this.Description = "Torroza DataPlatform Search";
        }
        [DataMember]
        public string ShortName { get; set; }
        [DataMember]
        public string Description { get; set; }
        [DataMember]
        public OpenSearchURL Url { get; set; }
    }

    [DataContract]
    public class OpenSearchURL
    {
        public OpenSearchURL()
        {
            // type defaults to the OpenSearch description media type.
            this.type = "application/opensearchdescription+xml";
        }
        /// <summary>
        /// XmlAttribute makes type and template attributes of the element when written by
        /// XmlSerializer; the data contract serializer ignores it.
        /// </summary>
        [DataMember][XmlAttribute]
        public string type { get; set; }
        [DataMember][XmlAttribute]
        public string template { get; set; }
    }
}
