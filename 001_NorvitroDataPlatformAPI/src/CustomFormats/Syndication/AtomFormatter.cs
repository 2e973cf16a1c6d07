/*
 * Plugs Atom output into the host. The ATOM, RSS, "atom" and "rss" content types all map to one
 * serializer, so RSS requests also receive Atom 1.0 XML, and a response filter names these
 * downloads. Serialization takes one of two paths. A response that is not ISyndicatableResponse
 * gets a feed only when the request DTO is OpenSearchable, seeded from its openSearch state and
 * optionally holding each result as an XML payload item. A syndicatable response gets a search
 * feed with OpenSearch counts, prev/next paging and the response's own links. Both paths turn
 * relative up/down item links into absolute ".atom" URLs.
 */
using ServiceStack;
using ServiceStack.Logging;
using ServiceStack.Web;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.ServiceModel.Syndication;
using System.Xml;
using Norvitro.DataPlatform.API.CustomFormats.Syndication;
using Norvitro.DataPlatform.API.Types;
using System.Xml.Serialization;

namespace Norvitro.DataPlatform.API.CustomFormats.Syndication
{
  public class AtomFormatter
  {
    const string AUTHOR_NAME = "Example Media";
    const string AUTHOR_EMAIL = "dataplatform@media.example";
    const string NORVITRO_WEBSITE_URL = "http://media.example";
    const string FEED_TITLE = "Example Media DataPlatform";
    const string FEED_SUBTITLE = "";
    /// <summary>
    /// A relative path that BuildURL joins to the request host when an item gives no thumbnail.
    /// </summary>
    const string DEFAULT_THUMBNAIL_URL = "/assets/ico/torroza_logo_144.jpg";

    public static readonly string ContentTypeATOM = "application/atom+xml";
    public static readonly string ContentTypeRSS = "application/rss+xml";
    public static readonly string ContentTypeSEARCH = "application/opensearchdescription+xml";
    public static readonly string ContentTypeSELF = "application/atom+xml;type=entry";
    public static readonly string OpenSearchNamespace = "http://a9.com/-/spec/opensearch/1.1/";

    /// <summary>
    /// Expects the host to be an AppHostHttpListenerBase, because registration goes through that
    /// cast.
    /// </summary>
    public static void Register(IAppHost appHost)
    {
      (appHost as AppHostHttpListenerBase).ContentTypes.Register(ContentTypeATOM, SerializeToStream, DeserializeFromStream);
      (appHost as AppHostHttpListenerBase).ContentTypes.Register(ContentTypeRSS, SerializeToStream, DeserializeFromStream);
      (appHost as AppHostHttpListenerBase).ContentTypes.Register("atom", SerializeToStream, DeserializeFromStream);
      (appHost as AppHostHttpListenerBase).ContentTypes.Register("rss", SerializeToStream, DeserializeFromStream);
      // Runs for every response but sets the header only for the four Atom/RSS types. The
      // operation name becomes the file name, so operation "BrowseApiRequest" gives
      // "inline;filename=BrowseApiRequest.xml".
      appHost.GlobalResponseFilters.Add((req, res, dto) =>
      {
        if (req.ResponseContentType == ContentTypeATOM || req.ResponseContentType == ContentTypeRSS || req.ResponseContentType == "atom" || req.ResponseContentType == "rss")
        {
          res.AddHeader("Content-Disposition", string.Format("inline;filename={0}.xml", req.OperationName));
        }
      });
    }

    /// <summary>
    /// Writes an Atom 1.0 feed for the response. The feed's links and items come from the request
    /// DTO's openSearch state, and the XML is written straight to the output stream.
    /// </summary>
    public static void SerializeToStream(IRequest requestContext, object response, Stream stream)
    {
      var syndicatedResponse = response as ISyndicatableResponse;
      if (syndicatedResponse == null) // not syndicatable, still support basic Atom feed
      {
        // A request DTO that is not OpenSearchable leaves the stream empty.
        if (IsOpenSearchable(requestContext.Dto))
        {
          var syndicatedRequest = requestContext.Dto as OpenSearchable;
              
          // The feed id is the request URI with ".atom" removed, and the current local time is
          // used as the update time.
          SyndicationFeed feed = new SyndicationFeed(FEED_TITLE, FEED_SUBTITLE, new Uri(requestContext.AbsoluteUri.Replace(".atom", "")), NORVITRO_WEBSITE_URL, DateTime.Now);
          // Passed by ref so that the openSearch state can change or replace the feed before links
          // are added.
          syndicatedRequest.openSearch.UpdateSyndicationFeed(ref feed);
                
          // Items from openSearch come first; result objects are appended after them further down.
          feed.Items = syndicatedRequest.openSearch.syndItems;
          feed.Links.Add(SyndicationLink.CreateSelfLink(new Uri(requestContext.AbsoluteUri), ContentTypeATOM));

          var uri = new UriBuilder(requestContext.AbsoluteUri);
          // Scheme, host and explicit port plus a trailing slash. The port is written even when it
          // is the scheme's default.
          var host = string.Format("{0}://{1}:{2}/", uri.Scheme, uri.Host, uri.Port);

          var basePathUri = host;
          if (syndicatedRequest.openSearch.url != null && syndicatedRequest.openSearch.url.HasValue())
          {
            // A "?" after the first character gets ".atom" inserted before it, so "/api/x?a=1"
            // becomes "/api/x.atom?a=1". Otherwise ".atom" goes on the end.
            basePathUri += syndicatedRequest.openSearch.url.IndexOf('?') > 0 ? syndicatedRequest.openSearch.url.Replace("?", ".atom?") : syndicatedRequest.openSearch.url + ".atom";
          }

          // The first ten characters cover the scheme's "//" and are left alone. After them,
          // doubled slashes collapse and "/." becomes ".". For example, host "…/" plus
          // "/api/x.atom" gives "…//api/x.atom", which is cleaned to "…/api/x.atom".
          basePathUri = basePathUri.Substring(0, 10) + basePathUri.Substring(10).Replace("/.", ".").Replace("//", "/");

          // A "search" relation points at an OpenSearch description, so ".atom" is stripped and
          // the search media type is used.
          if (syndicatedRequest.openSearch.urlRelationType == "search")
          {
            feed.Links.Add(new SyndicationLink(new Uri(basePathUri.Replace(".atom", ""), UriKind.Absolute),
              syndicatedRequest.openSearch.urlRelationType, syndicatedRequest.openSearch.title, ContentTypeSEARCH, 0));

          }
          else
          {
            feed.Links.Add(new SyndicationLink(new Uri(basePathUri, UriKind.Absolute),
              syndicatedRequest.openSearch.urlRelationType, syndicatedRequest.openSearch.title, ContentTypeATOM, 0));
          }


          feed.Authors.Add(new SyndicationPerson(AUTHOR_EMAIL, AUTHOR_NAME, NORVITRO_WEBSITE_URL));

          // Declares the opensearch prefix on the feed element.
          feed.AttributeExtensions.Add(
                new XmlQualifiedName("opensearch", "http://www.w3.org/2000/xmlns/"), OpenSearchNamespace);

          // The content type and XML serializer are created once and shared by every result item
          // below.
          var payloadContentType = "application/vnd.vizrt.payload+xml";
          XmlSerializer xs = new XmlSerializer(typeof(VizPayload), "http://www.vizrt.com/types");

          if (syndicatedRequest.openSearch.includeResultObjects)
          {
                    
            List<SyndicationItem> items = new List<SyndicationItem>();
            // An enumerable response yields one item per element; any other response yields a
            // single item for the whole object.
            if (response is IEnumerable)
            {
              foreach (var obj in response as IEnumerable)
              {
                var item = new SyndicationItem();
                var payload = VizPayload.Build(obj);

                if(obj is ISyndicatableObject)
                {
                  var syndicatable = obj as ISyndicatableObject;

                  // Every ".atom" in the request URI is replaced by "/{id}.atom". A request ending
                  // "/markets.atom" with id 7 gives "/markets/7.atom".
                  var itemUrl = requestContext.AbsoluteUri.Replace(".atom", "/" + syndicatable.GetId() + ".atom");
                 
                  item.Id = itemUrl;
                  item.Title = new TextSyndicationContent(syndicatable.GetTitle());
                  item.Summary = new TextSyndicationContent(syndicatable.GetSummary());
                  item.Links.Add(SyndicationLink.CreateSelfLink(new Uri(itemUrl),  ContentTypeSELF));
                  // Every syndicatable item gets exactly one image enclosure, falling back to the
                  // default thumbnail.
                  if (syndicatable.GetThumbnailURL().HasValue())
                  {
                    item.Links.Add(new SyndicationLink(new Uri(BuildURL(requestContext, syndicatable.GetThumbnailURL())),
                      "enclosure", "my title", "image/jpg", 0));
                  }
                  else
                  {
                    item.Links.Add(new SyndicationLink(new Uri(BuildURL(requestContext, DEFAULT_THUMBNAIL_URL)),
                      "enclosure", "my title", "image/jpg", 0));
                  }
                }
                else
                {
                  // Other objects take their id from the payload's "id" field. Without one, the
                  // item has neither an Id nor a self link.
                  var id = payload.GetField("id");
                  if (id.HasValue())
                  {
                    var itemUrl = requestContext.AbsoluteUri.Replace(".atom", "/" + id + ".atom");

                    item.Id = itemUrl;
                    item.Links.Add(SyndicationLink.CreateSelfLink(new Uri(itemUrl), ContentTypeSELF));
                  }

                }
                item.Content = new XmlSyndicationContent(payloadContentType, payload, xs);
                items.Add(item);
              }
            }
            else
            {
              // A single object's self link is the request URI itself, and its title is the fixed
              // text "AAA".
              var item = new SyndicationItem();
              var payload = VizPayload.Build(response);
              var id = payload.GetField("id");
              if (id.HasValue())
              {
                var itemUrl = requestContext.AbsoluteUri;

                item.Id = itemUrl;
                item.Title = new TextSyndicationContent("AAA");
                item.Links.Add(SyndicationLink.CreateSelfLink(new Uri(itemUrl), ContentTypeSELF));
              }

              item.Content = new XmlSyndicationContent(payloadContentType, payload, xs);
              items.Add(item);
            }

            if (items.Count > 0)
            {
              // feed.Items is only an IEnumerable, so it is copied to a list to append the
              // results.
              var tmpItems = feed.Items.ToList();
              tmpItems.AddRange(items);
              feed.Items = tmpItems;
            }
          }

          // Rewrites relative up/down links into absolute Atom URLs. For example,
          // "/api/x?SelectType=a" first becomes host + "api/x?SelectType=a.atom". Because it
          // contains "?", ".atom" is then removed and reinserted before the "?", giving host +
          // "api/x.atom?SelectType=a".
          foreach (SyndicationItem syndicationItem in feed.Items)
          {
            foreach (SyndicationLink link in syndicationItem.Links.Where(a => a.RelationshipType == "down" || a.RelationshipType == "up"))
            {
              var url = "";

              if(!link.Uri.OriginalString.EndsWith(".atom")) url = ".atom";
              if (link.Uri.OriginalString.StartsWith("/") && host.EndsWith("/"))
                url = host + link.Uri.OriginalString.Substring(1) + url;
              else
                url = host + link.Uri.OriginalString + url;

              url = url.Substring(0, 10) + url.Substring(10).Replace("/.", ".").Replace("//", "/");

              if(url.Contains('?')) {
                url = url.Replace(".atom", "").Replace("?", ".atom?");
              }
              link.Uri = new UriBuilder(url).Uri;
              link.MediaType = ContentTypeATOM;
            }
          }

          // Write errors are logged and not rethrown, so the client may receive a partial or empty
          // body.
          try
          {
            using (XmlWriter writer = XmlWriter.Create(stream))
            {
              Atom10FeedFormatter formatter = new Atom10FeedFormatter(feed);
              formatter.WriteTo(writer);
            }
          }
          catch (Exception ex)
          {
            LogManager.LogFactory.GetLogger("atom formatter").Error("exception while writing atom xml", ex);
          }
              
        }
        return;
      }

      // This path reads openSearch from the request DTO and expects the DTO to be OpenSearchable.
      var requestDto = requestContext.Dto as OpenSearchable;

      var baseUri = new UriBuilder(requestContext.AbsoluteUri);
      // Unlike host above, baseHost has no trailing slash, so link paths keep their own leading
      // slash.
      var baseHost = string.Format("{0}://{1}:{2}", baseUri.Scheme, baseUri.Host, baseUri.Port);

      // Here the feed id keeps the request URI unchanged, including any ".atom".
      var searchFeed = new SyndicationFeed(FEED_TITLE, FEED_SUBTITLE, new Uri(requestContext.AbsoluteUri), NORVITRO_WEBSITE_URL, DateTime.Now);
      requestDto.openSearch.UpdateSyndicationFeed(ref searchFeed);

      searchFeed.Items = requestDto.openSearch.syndItems;

        searchFeed.Links.Add(SyndicationLink.CreateSelfLink(new Uri(requestContext.AbsoluteUri), ContentTypeATOM));

        searchFeed.AttributeExtensions.Add(
          new XmlQualifiedName("opensearch", "http://www.w3.org/2000/xmlns/"), OpenSearchNamespace);

        searchFeed.Authors.Add(new SyndicationPerson(AUTHOR_EMAIL, AUTHOR_NAME, NORVITRO_WEBSITE_URL));

        // OpenSearch elements and paging links are added only for BDOresponse results.
        var br = response as BDOresponse;
        if (br != null)
        {
          if (br.metadata != null && br.metadata.OpenSearch != null)
          {
            NameTable nt = new NameTable();
            XmlNamespaceManager manager = new XmlNamespaceManager(nt);
            // The search terms are XML-escaped before they go into the fragment. The opensearch
            // prefix is resolved through the parser context, because the fragment does not declare
            // it itself.
            var xml = "<opensearch:Query role=\"{0}\" searchTerms=\"{1}\" />".Fmt("request", System.Security.SecurityElement.Escape(br.metadata.OpenSearch.searchTerms));
            manager.AddNamespace("opensearch", OpenSearchNamespace);
            XmlParserContext ctx = new XmlParserContext(null, manager, null, XmlSpace.None);

            var reader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings() { ConformanceLevel = ConformanceLevel.Fragment }, ctx);
            searchFeed.ElementExtensions.Add(new SyndicationElementExtension(reader));

            searchFeed.ElementExtensions.Add(new SyndicationElementExtension("startIndex", OpenSearchNamespace,
                                                                           br.metadata.OpenSearch.startIndex));
            searchFeed.ElementExtensions.Add(new SyndicationElementExtension("totalResults", OpenSearchNamespace,
                                                                           br.metadata.OpenSearch.totalResults));
            searchFeed.ElementExtensions.Add(new SyndicationElementExtension("itemsPerPage", OpenSearchNamespace,
                                                                           br.metadata.OpenSearch.itemsPerPage));
            searchFeed.ElementExtensions.Add(new SyndicationElementExtension("itemsThisPage", OpenSearchNamespace,
                                                                           br.metadata.OpenSearch.itemsThisPage));
          }

          // Builds the paging URL template, where {0} is the start index and {1} is the page size.
          var u = requestContext.AbsoluteUri;
          var title = "";

          // A URI ending in ".atom" has no query, so it gets only the start index; the page-size
          // argument passed later is then ignored.
          if (u.EndsWith(".atom"))
          {
            u += "?s={0}";
          }
          else
          {
            var indexOfQuestionMark = u.IndexOf("?");
            // A URL with no "?" keeps its whole path.
            u = (indexOfQuestionMark < 0 ? u : u.Substring(0, indexOfQuestionMark)) + "?s={0}";
            // A page size of 0 is replaced by 100 in the metadata itself, before the comparison
            // below.
            if (br.metadata.OpenSearch.itemsPerPage == 0) br.metadata.OpenSearch.itemsPerPage = 100;
            u += "&c={1}";
          }
          // Paging links appear only when the page is full and more results exist. With 100 per
          // page, 100 on this page and 250 in total, startIndex 0 gives only "next" with s=1.
          // startIndex 1 gives "prev" with s=0 and "next" with s=2.
          if (br.metadata.OpenSearch.itemsThisPage == br.metadata.OpenSearch.itemsPerPage && br.metadata.OpenSearch.totalResults > br.metadata.OpenSearch.itemsPerPage)
          {
            if (br.metadata.OpenSearch.startIndex > 0)
              searchFeed.Links.Add(new SyndicationLink(new Uri(u.FormatWith(br.metadata.OpenSearch.startIndex - 1, br.metadata.OpenSearch.itemsPerPage), UriKind.Absolute), "prev", title, ContentTypeATOM, 0)); // prev

            searchFeed.Links.Add(new SyndicationLink(new Uri(u.FormatWith(br.metadata.OpenSearch.startIndex + 1, br.metadata.OpenSearch.itemsPerPage), UriKind.Absolute), "next", title, ContentTypeATOM, 0)); // next
          }
        }

        // The response's own links get the same ".atom" insertion and slash cleanup as the
        // openSearch url above. "search" links keep no ".atom" and use the description media type.
        foreach (var link in syndicatedResponse.GetSyndicationLinks())
        {

           var  url = baseHost + (link.url.IndexOf('?') > 0 ? link.url.Replace("?", ".atom?") : link.url + ".atom");
           url = url.Substring(0, 10) + url.Substring(10).Replace("/.", ".").Replace("//", "/");
            if (link.relation == "search")
            {
              searchFeed.Links.Add(new SyndicationLink(new Uri(url.Replace(".atom",""), UriKind.Absolute), link.relation, link.title, ContentTypeSEARCH, 0));
            }
            else
            {
              searchFeed.Links.Add(new SyndicationLink(new Uri(url, UriKind.Absolute), link.relation, link.title, ContentTypeATOM, 0));
            }
        }


        foreach (var syndicationItem in searchFeed.Items)
        {
          // The same absolute ".atom" rewrite as the first path, but based on baseHost.
          foreach (var link in syndicationItem.Links.Where(a => a.RelationshipType == "down" || a.RelationshipType == "up"))
          {
            var url = "";

            if(!link.Uri.OriginalString.EndsWith(".atom")) url = ".atom";
            if (link.Uri.OriginalString.StartsWith("/") && baseHost.EndsWith("/"))
              url = baseHost + link.Uri.OriginalString.Substring(1) + url;
            else
              url = baseHost + link.Uri.OriginalString + url;

            url = url.Substring(0,10) + url.Substring(10).Replace("/.", ".").Replace("//", "/");

            if (url.Contains('?')) {
              url = url.Replace(".atom", "").Replace("?", ".atom?");
            }
            link.Uri = new UriBuilder(url).Uri;
            link.MediaType = ContentTypeATOM;
          }
          foreach (var link in syndicationItem.Links.Where(a => a.RelationshipType == "enclosure"))
          {
            var url = "";

            if (link.Uri.OriginalString.StartsWith("http://") && link.MediaType == "image/jpeg")
            {
            }
            else
            {
              if (link.Uri.OriginalString.StartsWith("/") && baseHost.EndsWith("/"))
                url = baseHost + link.Uri.OriginalString.Substring(1) + url;
              else
                url = baseHost + link.Uri.OriginalString + url;

              url = url.Substring(0,10) + url.Substring(10).Replace("/.", ".").Replace("//", "/");
              link.Uri = new UriBuilder(url).Uri;
              link.MediaType = ContentTypeATOM;
            }
          }
        }

        try
        {
          using (XmlWriter writer = XmlWriter.Create(stream))
          {
            Atom10FeedFormatter formatter = new Atom10FeedFormatter(searchFeed);
            formatter.WriteTo(writer);
          }
        }
        catch (Exception ex)
        {
          LogManager.LogFactory.GetLogger("atom formatter").Error("exception while writing atom xml", ex);
        }

    }

    /// <summary>
    /// This format is response-only, so any attempt to read a request in it throws.
    /// </summary>
    public static object DeserializeFromStream(Type type, Stream stream)
    {
      throw new NotImplementedException();
    }

    /// <summary>
    /// The path is a format string whose {0} is the title, so ("/api/browse/{0}", "sports") gives a
    /// relative "/api/browse/sports" link. It is marked "down" or "up", and SerializeToStream later
    /// makes it absolute.
    /// </summary>
    public static SyndicationLink GetLink(string path, string title, bool down = true)
    {

      return new SyndicationLink(new Uri(string.Format(path, title), UriKind.Relative), down ? "down" : "up", title, ContentTypeATOM, 0);
    }

    public static bool IsOpenSearchable(object value)
    {
      return value is OpenSearchable;
    }
      
    public static string BuildURL(IRequest requestContext, string relativeURL) {
      var baseUri = new UriBuilder(requestContext.AbsoluteUri);
      return string.Format("{0}://{1}:{2}/{3}", baseUri.Scheme, baseUri.Host, baseUri.Port, relativeURL);
    }
  }
}
