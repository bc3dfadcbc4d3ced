/*
 * AddTemporaryItem takes one entity. The two Query overloads return entity lists, one by LINQ
 * expression and the other by QueryModel.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;

namespace SCM.WMS7.Service.Common.EFEx
{
    public interface ITemporaryInsertData<TEntity> where TEntity : class
    {
        void AddTemporaryItem(TEntity temporary);

        List<TEntity> Query(Expression<Func<TEntity, bool>> search);

        List<TEntity> Query(QueryModel search);
    }
}
