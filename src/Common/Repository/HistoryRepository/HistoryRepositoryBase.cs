/*
 * Serves IHistoryRepository<TSource> from the archive table. Every method queries THistory,
 * materializes the result and maps it into new TSource objects with the Map extension, so callers
 * receive the live type whichever table is read. IncludeHistoryDataBase installs this class
 * through SwitchToHistory in place of RepositoryBase, and both classes share the same method
 * shapes.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Quantum.Applications;
using Quantum.Applications.CRUD;
using Quantum.Applications.DataAccesss.EntityFramework;
using Quantum.Framework.Core.Common.Extensions;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;

namespace SCM.WMS7.Service.Common.Repository.HistoryRepository
{
    public class HistoryRepositoryBase<TSource, THistory>
    : IHistoryRepository<TSource>
    where TSource : class, new()
    where THistory : class, new()
    {
        private CrudRepositoryBase repo;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="repo"></param>
        public HistoryRepositoryBase(CrudRepositoryBase repo)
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
            // The key values are applied to the archive entity, so they must match THistory's key.
            var thitory = repo.GetByID<THistory>(keyValue);

            // Maps into a newly created TSource instance rather than returning the archive entity
            // itself.
            return thitory.Map<THistory, TSource>(new());
        }
        /// <summary>
        /// 根据条件查询
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <param name="sqlwhere"></param>
        /// <param name="isNoTracking"></param>
        /// <returns></returns>
        private IQueryable<THistory> GetByPageBase(SearchParameters searchParameters, string sqlwhere = "", bool isNoTracking = false)
        {
            return repo.GetByPage<THistory>(searchParameters, sqlwhere, isNoTracking);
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
            // Paged requests go through the repository's GetByPage together with sqlwhere. Unpaged
            // requests filter by QueryModel alone and ignore sqlwhere.
            if (searchParameters.PageInfo.IsPaging)
            {
                //有分页信息，表示是分页查询
                return GetByPageBase(searchParameters, sqlwhere, isNoTracking)
                   .ToList()
                   .Map<List<THistory>, List<TSource>>(new());
            }
            else
            {
                var queryable = repo.GetQueryableByQuery<THistory>().Where(searchParameters.QueryModel);
                // AsNoTracking is applied here because this branch builds its own query; the paged
                // branch hands the flag to GetByPage instead.
                if (isNoTracking)
                {
                    queryable = queryable.AsNoTracking();
                }
                return queryable
                    .ToList()
                    .Map<List<THistory>, List<TSource>>(new());
            }
        }
        /// <summary>
        /// 条件查询到集合
        /// </summary>
        /// <returns>List&lt;TSource&gt;.</returns>
        public List<TSource> GetQueryableByQuery()
        {
            // Applies no filter, so the whole archive table is read into memory before mapping.
            return repo.GetQueryableByQuery<THistory>()
                .ToList()
                .Map<List<THistory>, List<TSource>>(new());
        }
    }
}
