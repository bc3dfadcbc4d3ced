/*
 * Generic repository contract for classes with a parameterless constructor. Reads go by key, by
 * expression, by a string property over an id list, or by paged search parameters, and most reads
 * have a no-tracking flag that defaults to false. Inserts, updates and deletes come in single and
 * batch forms.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;

namespace SCM.WMS7.Service.Common.Repository
{
    public interface IRepository<T> where T : class, new()
    {
        T GetByID(params object[] keyValue);

        T Get(Expression<Func<T, bool>> exp, bool isNoTracking = false);

        List<T> GetByIDs(Expression<Func<T, string>> propertyExp, List<string> ids, bool isNoTracking = false);

        List<T> GetByQuery(Expression<Func<T, bool>> exp, bool isNoTracking = false);

        List<T> GetByPage(SearchParameters searchParameters, bool isNoTracking = false);

        void Insert(T entity);

        void Update(T entity);

        void Delete(T entity);

        void Delete(params object[] keyValue);

        void BatchInsert(List<T> entites);

        void BatchUpdate(List<T> entites);

        void BatchDelete(List<T> entites);
        /// <summary>
        /// Batch deletes come in three forms: an entity list, an expression filter and a QueryModel
        /// condition.
        /// </summary>
        void BatchDelete(Expression<Func<T, bool>> exp);

        void BatchDelete(QueryModel condition);
    }
}
