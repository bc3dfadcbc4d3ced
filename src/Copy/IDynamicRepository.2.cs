/*
 * Declares untyped data access that returns object and IList. It supports lookup by key values,
 * search by QueryModel and paged search.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using System.Collections;

namespace SCM.WMS7.Service.Copy
{
    public interface IDynamicRepository
    {
        object GetByID(params object[] keyValue);

        IList Search(QueryModel conditions);

        IList GetByPage(SearchParameters search);
    }
}
