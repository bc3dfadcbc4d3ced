using SCM.WMS7.Model.Models;
using System.Linq;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.Summary
{
    /// <summary>
    /// 库存汇总
    /// </summary>
    public interface ISummary
    {
        /// <summary>
        /// 汇总
        /// </summary>
        /// <param name="query">条件查询</param>
        /// <returns></returns>
        IQueryable<vinventory> Summary(IQueryable<vinventory> query);
    }
}
