/*
 * Generic repository contract for entity classes with a public parameterless constructor, as the
 * class, new() constraint requires. Reads come by key values, by expression, by a list of string
 * IDs matched through one property selector, or by paged dynamic SearchParameters, each with an
 * optional no-tracking flag. Writes cover single and batch insert, update and delete, with deletes
 * also taking key values, an expression or a QueryModel.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.Repository
{
    /// <summary>
    /// 仓储层接口
    /// </summary>
    public interface IRepository<T> where T : class, new()
    {
        #region 查询
        #region 根据ID，简单查询
        /// <summary>
        /// 根据ID查询
        /// </summary>
        T GetByID(params object[] keyValue);

        /// <summary>
        /// 普通简单查询
        /// </summary>
        /// <param name="exp">Express表达式树，组合查询条件</param>
        /// <param name="isNoTracking">是否非跟踪查询</param>
        T Get(Expression<Func<T, bool>> exp, bool isNoTracking = false);

        /// <summary>
        /// 根据ID批量查询
        /// </summary>
        /// <param name="propertyExp">ID对应的参数(仅一个)</param>
        /// <param name="ids">ID集合</param>
        List<T> GetByIDs(Expression<Func<T, string>> propertyExp, List<string> ids, bool isNoTracking = false);

        /// <summary>
        /// 普通简单查询
        /// </summary>
        /// <param name="exp">Express表达式树，组合查询条件</param>
        /// <param name="isNoTracking">是否非跟踪查询</param>
        List<T> GetByQuery(Expression<Func<T, bool>> exp, bool isNoTracking = false);
        #endregion

        #region 动态查询
        /// <summary>
        /// 动态查询
        /// </summary>
        /// <param name="searchParameters">动态查询参数模型类</param>
        /// <param name="isNoTracking">是否非跟踪</param>
        List<T> GetByPage(SearchParameters searchParameters, bool isNoTracking = false);
        #endregion
        #endregion

        #region 更新（增删改）
        void Insert(T entity);

        void Update(T entity);

        void Delete(T entity);

        /// <summary>
        /// Key values are a params array, so a composite key passes several values in one call.
        /// </summary>
        void Delete(params object[] keyValue);

        void BatchInsert(List<T> entites);

        void BatchUpdate(List<T> entites);

        void BatchDelete(List<T> entites);

        /// <summary>
        /// The expression and QueryModel overloads select rows by condition instead of by entities
        /// the caller already holds.
        /// </summary>
        void BatchDelete(Expression<Func<T, bool>> exp);

        void BatchDelete(QueryModel condition);
        #endregion
    }
}
