/*
 * Serves XML description files from the opensearchdescriptions folder under the working directory
 * and fills their placeholders from the request and the cache.
 */
using System;
using System.IO;
using ServiceStack;
using Norvitro.DataPlatform.API.Types;

namespace Norvitro.DataPlatform.API.Services
{
    /// <summary>
    /// Place an XML file in OpensearchDescriptions folder to create an endpont of the same name that acts as a pass though for 
    /// opensearch consumers
    /// </summary>
    [Route("/api/opensearch/{what*}")]
    public class OpenSearchRequest
    {
        public string what { get; set; }
        public string options { get; set; }
        public string option2 { get; set; }
           
    }//eof class

    public class OpenSearchService : TorrozaService
    {
        //
        // OPEN SEARCH DESCRIPTION FILE SERVER
        //

        public HttpResult Any(OpenSearchRequest request)
        {

            // A ".atom" suffix is removed, so "news.atom" and "news" both read news.xml.
            var type = request.what.Replace(".atom", "");
            // the values go into XML, so their markup characters are escaped
            request.options = System.Security.SecurityElement.Escape(request.options);
            request.option2 = System.Security.SecurityElement.Escape(request.option2);

            // The trailing separator on baseDir makes the prefix check reject sibling folders such
            // as opensearchdescriptions2, as well as paths that climb out with "..".
            var baseDir = Path.GetFullPath("./opensearchdescriptions").TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var filePath = Path.GetFullPath(ServiceStack.StringExtensions.Fmt("./opensearchdescriptions/{0}.xml", type));
            if (!filePath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                throw HttpError.NotFound(request.what + " was not found");

            var xml = File.ReadAllText(filePath);
            if (!String.IsNullOrEmpty(xml))
            {
                

                 // Every "~" in the file becomes the cached api:external value.
                 xml = xml.Replace("~", Cache.Get<string>("api:external"));
                 xml = xml.Replace("{options}", request.options);
                 xml = xml.Replace("{option2}", request.option2);
            }
            
            
            if (request.options.HasValue())
            {
                // This runs after the placeholders are filled and inserts options into every "?q="
                // query; "&amp;" is used because the text sits inside XML.
                xml = xml.Replace("?q=", ServiceStack.StringExtensions.Fmt("?options={0}&amp;q=",request.options));
            }

            return new HttpResult(xml,"text/xml");
        }//eof get/orsearch
               
    }//eof class
}//eof namespace
