using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.DTO;
using SCM.WMS7.Service.Common.Cache.Rule.WhKpi;

namespace SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.GenerateKPIData.InvCountAccuracy
{
    /// <summary>
    /// Stock-count accuracy handler; it adds nothing to the base constructor.
    /// </summary>
    public class InvCountAccuracyInv : InvCountAccuracyBase
    {
        public InvCountAccuracyInv(CrudRepositoryBase repo, IWhKpiRuleRelatedData ruleRelatedData) : base(repo, ruleRelatedData)
        {
        }

        /// <summary>
        /// Accuracy by stock quantity: the lines' INV_QTY make the total, their DIFF_QTY (absolute when the rule's
        /// dimension asks) the abnormal part, which the generator takes as an absolute value at the end.
        /// </summary>
        protected override void AppendKPIData(System.Linq.IQueryable<inv_count_detail> query, KPIDataDTO kpiData)
        {
            foreach (var item in query)
            {
                var diffQty = IsCalcAbs ? System.Math.Abs(item.DIFF_QTY.GetValueOrDefault()) : item.DIFF_QTY.GetValueOrDefault();
                kpiData.TotalCount += (int)item.INV_QTY;
                kpiData.AbnormalCount += (int)diffQty;
                if (diffQty != decimal.Zero)
                {
                    kpiData.AbnormalOrderIds.Add(item.INVCOUNT_ID);
                }
            }
        }
    }
}
