/*
 * Serves IHistoryRepository<TSource> straight from the live TSource table and returns the
 * repository's entities without mapping. It has the same method shapes as HistoryRepositoryBase,
 * so IncludeHistoryDataBase can swap one for the other. IncludeHistoryDataBase installs this class
 * in its constructor and again through SwitchHotData, which makes it the default source.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Quantum.Applications;
using Quantum.Applications.CRUD;
using Quantum.Applications.DataAccesss.EntityFramework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;

namespace SCM.WMS7.Service.Common.Repository.HistoryRepository
{
    public class RepositoryBase<TSource>
   : IHistoryRepository<TSource>
       where TSource : class, new()
    {
        private CrudRepositoryBase repo;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="repo"></param>
        public RepositoryBase(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }
        /// <summary>
        /// 根据主键获取历史表
        /// </summary>
        /// <param name="keyValue">The key value.</param>
        /// <returns></returns>
        public TSource GetByID(params object[] keyValue)
        {
            // Returns the entity as the repository gives it, whereas the archive variant maps it
            // into a new object.
            return repo.GetByID<TSource>(keyValue);
        }

        /// <summary>
        /// 根据查询参数获取队列
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <param name="sqlwhere"></param>
        /// <param name="isNoTracking"></param>
        /// <returns></returns>
        private IQueryable<TSource> GetByPageBase(SearchParameters searchParameters, string sqlwhere = "", bool isNoTracking = false)
        {
            return repo.GetByPage<TSource>(searchParameters, sqlwhere, isNoTracking);
        }
        /// <summary>
        /// 分页获取实体
        /// </summary>
        /// <param name="searchParameters">查询参数</param>
        /// <param name="sqlwhere">sql拼接条件用于特定字段查询</param>
        /// <param name="isNoTracking">是否不做跟踪</param>
        /// <returns>实现列表</returns>
        public List<TSource> GetByPage(SearchParameters searchParameters, string sqlwhere = "", bool isNoTracking = false)
        {
            // Paged requests use the repository's GetByPage with sqlwhere. Otherwise only
            // QueryModel filters the rows, and sqlwhere is ignored.
            if (searchParameters.PageInfo.IsPaging)
            {
                //有分页信息，表示是分页查询
                return GetByPageBase(searchParameters, sqlwhere, isNoTracking).ToList();
            }
            else
            {
                var queryable = repo.GetQueryableByQuery<TSource>().Where(searchParameters.QueryModel);
                if (isNoTracking)
                {
                    // Needed only in this branch; the paged branch passes isNoTracking to
                    // GetByPage.
                    queryable = queryable.AsNoTracking();
                }

                return queryable.ToList();
            }
        }
        /// <summary>
        /// 条件查询到集合
        /// </summary>
        /// <returns>List&lt;TSource&gt;.</returns>
        public List<TSource> GetQueryableByQuery()
        {
            // Loads every row of the live table with no filter.
            return repo.GetQueryableByQuery<TSource>().ToList();
        }
    }
}
