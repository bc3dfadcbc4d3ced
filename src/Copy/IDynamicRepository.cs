/*
 * Reads untyped data: one record by key values, a list by query model, or a page by search
 * parameters.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Copy
{
    public interface IDynamicRepository
    {
        object GetByID(params object[] keyValue);
        System.Collections.IList Search(QueryModel conditions);
        System.Collections.IList GetByPage(SearchParameters search);
    }
}
