/*
 * Request filter attribute that returns early for request DTOs that are not PagedRequestBase, the
 * type carrying nullable Page and PageSize values.
 */
using System;
using ServiceStack.Web;

namespace Norvitro.DataPlatform.API.Types
{
    public class PagedRequestFilterAttribute : System.Attribute, IHasRequestFilter
    {

        

        /// <summary>
        /// Returns the same instance rather than a copy, so every request shares this attribute
        /// object.
        /// </summary>
        public IHasRequestFilter Copy()
        {
            return this;
        }

        public int Priority
        {
            // A negative priority makes ServiceStack run this filter before the global request
            // filters.
            get { return -1; }
        }

        public void RequestFilter(IRequest req, IResponse res, object requestDto)
        {
            var reqBase = requestDto as PagedRequestBase;
            if (reqBase == null) return;

            
        }
    }

    public class PagedRequestBase
    {
        public int? Page { get; set; }
        public int? PageSize { get; set; }        
    }
}
