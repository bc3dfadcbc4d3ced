/*
 * Contract for adding entities of a class type one at a time and querying them back by a LINQ
 * predicate or a dynamic-search QueryModel.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.EFEx
{
    public interface ITemporaryInsertData<TEntity> where TEntity : class
    {
        void AddTemporaryItem(TEntity temporary);

        List<TEntity> Query(Expression<Func<TEntity, bool>> search);

        List<TEntity> Query(QueryModel search);
    }
}
