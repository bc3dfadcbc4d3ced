/*
 * Declares only reads over TSource: a lookup by key values, a paged search with an optional SQL
 * where string that defaults to empty plus a no-tracking flag, and a parameterless list query.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;

namespace SCM.WMS7.Service.Common.Repository.HistoryRepository
{
    public interface IHistoryRepository<TSource>
    {
        TSource GetByID(params object[] keyValue);

        List<TSource> GetByPage(SearchParameters searchParameters, string sqlwhere = "", bool isNoTracking = false);

        List<TSource> GetQueryableByQuery();
    }
}
