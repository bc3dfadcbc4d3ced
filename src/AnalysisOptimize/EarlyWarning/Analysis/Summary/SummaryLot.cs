/*
 * The lot dimension returns the stock rows as they are, so each row gives its own result.
 */
using System.Linq;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.Summary
{
    public class SummaryLot : ISummary
    {
        public IQueryable<vinventory> Summary(IQueryable<vinventory> query)
        {
            //逐笔展示，不累加
            return query;
        }
    }
}
