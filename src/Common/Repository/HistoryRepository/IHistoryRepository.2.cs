using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Repository.HistoryRepository
{
    /// <summary>
    /// 历史表Reoisitory接口
    /// </summary>
    public interface IHistoryRepository<TSource>
    {
        /// <summary>
        /// Looks up one history record by key values. This interface has no write methods, so
        /// history rows are only read through it.
        /// </summary>
        TSource GetByID(params object[] keyValue);

        /// <summary>
        /// 查询历史表数据
        /// </summary>
        /// <param name="searchParameters">分页参数</param>
        /// <param name="sqlwhere">自定义条件 NetCore3.1用模型类无法处理Bool值</param>
        /// <param name="isNoTracking">是否跟踪查询</param>
        List<TSource> GetByPage(SearchParameters searchParameters, string sqlwhere = "", bool isNoTracking = false);
        /// <summary>
        /// 使用IQueryable方式查询
        /// </summary>
        List<TSource> GetQueryableByQuery();
    }
}
