/*
 * Holds one page of items with paging metadata and builds the pagination links as (label, url)
 * pairs. BuildPaginationLinks reads PageNumber and LastPage, which the caller must fill first. For
 * each link it writes the target page into the passed request's Page and then calls ToAbsoluteUri.
 * The request is therefore modified and is left holding the last page it was given.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using ServiceStack;

namespace Norvitro.DataPlatform.API.Types
{
    public class PagedResult<T>
    {
        /// <summary>
        /// Only Items is set; the counts stay 0 and PaginationLinks stays null until the caller
        /// fills them.
        /// </summary>
        public PagedResult(List<T> items)
        {
            Items = items;
        }

        [DataMember]
        public List<T> Items { get; set; }
        [DataMember]
        public int PageNumber { get; set; }
        [DataMember]
        public int PageSize { get; set; }
        [DataMember]
        public int LastPage { get; set; }
        [DataMember]
        public long TotalItems { get; set; }
        [DataMember]
        public int FirstItemNumber { get; set; }
        [DataMember]
        public int LastItemNumber { get; set; }
        [DataMember]
        public List<Tuple<string,string>> PaginationLinks { get; set; }

        public List<Tuple<string, string>> BuildPaginationLinks(PagedRequestBase request)
        {
            var links = new List<Tuple<string, string>>();
            // Zero or one page yields a single "1" link and nothing else.
            if (LastPage == 1 || LastPage == 0)
            { request.Page = 1; links.Add(new Tuple<string, string>("1", request.ToAbsoluteUri())); return links; }
            if (PageNumber > 1)
            {
                request.Page = PageNumber - 1;
                links.Add(new Tuple<string, string>("Prev", request.ToAbsoluteUri()));
            }

            // first page
            request.Page = 1;
            links.Add(new Tuple<string, string>(request.Page.ToString(), request.ToAbsoluteUri()));

           
            // Trace for page 5 of 10: Prev(4), 1, "...", 4, 5, 6, "...", 10, Next(6). Both "..."
            // links point at the current page.
            if (PageNumber > 2)
            {
                request.Page = PageNumber;
                links.Add(new Tuple<string, string>("...", request.ToAbsoluteUri()));

                // On the last page, with more than three pages, two pages back is shown as well;
                // page 10 of 10 gives Prev, 1, "...", 8, 9, 10.
                if (PageNumber == LastPage && LastPage > 3)
                {
                    request.Page = PageNumber - 2;
                    links.Add(new Tuple<string, string>(request.Page.ToString(), request.ToAbsoluteUri()));
                }

                request.Page = PageNumber - 1;
                links.Add(new Tuple<string, string>(request.Page.ToString(), request.ToAbsoluteUri()));
            }

            // The current page gets its own link only when it is neither the first nor the last
            // page, because those two are always added separately.
            if ((PageNumber != 1) && (PageNumber != LastPage))
            {
                request.Page = PageNumber;
                links.Add(new Tuple<string, string>(request.Page.ToString(), request.ToAbsoluteUri()));
            }


            if (PageNumber < LastPage - 1)
            {
                request.Page = PageNumber + 1;
                links.Add(new Tuple<string, string>(request.Page.ToString(), request.ToAbsoluteUri()));


                // Mirrors the last-page case: page 1 of 5 gives 1, 2, 3, "...", 5, Next.
                if (PageNumber == 1 && LastPage > 3)
                {
                    request.Page = PageNumber + 2;
                    links.Add(new Tuple<string, string>(request.Page.ToString(), request.ToAbsoluteUri()));
                }

                request.Page = PageNumber;
                links.Add(new Tuple<string, string>("...", request.ToAbsoluteUri()));
            }

            //last page
            request.Page = LastPage;
            links.Add(new Tuple<string, string>(request.Page.ToString(), request.ToAbsoluteUri()));

            // No Next link on the last page, and no Prev link on page 1 (checked above).
            if (PageNumber < LastPage)
            {
                request.Page = PageNumber + 1;
                links.Add(new Tuple<string, string>("Next", request.ToAbsoluteUri()));
            }

            return links;

        }
    }
}
