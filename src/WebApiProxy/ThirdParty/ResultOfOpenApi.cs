/*
 * Defines envelope types for an open API: a result holding a success flag, error details, a
 * request id and a payload, and a page of items with a total count.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;

namespace SCM.WMS7.Service.WebApiProxy.ThirdParty
{
    public class ResultOfOpenApi<T>
    {
        public bool flag { get; set; }
        public string errorCode { get; set; }
        public string errorMessage { get; set; }
        public string requestId { get; set; }
        public T data { get; set; }
    }

    public class PageOfOpenApi<T>
    {
        public PageOfOpenApi()
        {
        }

        public int total { set; get; }

        public IEnumerable<T> list { set; get; }
        public PageOfOpenApi(IEnumerable<T> list, int total)
        {
            this.list = list;
            this.total = total;
        }
        public PageOfOpenApi(IEnumerable<T> list, SearchParameters search)
        {
            this.list = list;
            // Without a search or its PageInfo, total keeps its default of zero even when list has
            // items.
            if (search != null && search.PageInfo != null)
            {
                this.total = search.PageInfo.TotalCount;
            }
        }
    }
}
