/*
 * Adds a Where overload that filters by a large id list. It splits the ids through BatchProcess
 * and builds one predicate per batch with the caller's factory. The predicates are merged with
 * CommonMethod.ExpreLogic and applied in a single Where call.
 */
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service
{
    public static class IQueryableExtension
    {
        public static IQueryable<T> Where<T>(this IQueryable<T> search, Func<List<string>, Expression<Func<T, bool>>> exp,IEnumerable<string> ids)
            where T:class,new()
        {
            // A null query, a null id list or an empty id list returns the query unchanged.
            if (search != null && ids != null && ids.Any())
            {
                BatchProcess<string> batch = new BatchProcess<string>(ids,1000);
                Expression<Func<T, bool>> filter = null;
                while (!batch.IsProcessEnd)
                {
                    List<string> batchData = batch.GetProcessData();
                    filter = CommonMethod.ExpreLogic(filter, exp.Invoke(batchData), false);
                }
                search = search.Where(filter);
            }
            return search;
        }
    }
}
