/*
 * Splits the stock-count orders of a batch into first counts and recounts by IS_REC_COUNT. It then
 * queries their inv_count_detail lines with a status floor for each kind: at least Counted for
 * first counts and at least Recounted for recounts. Each query goes to the subclass's
 * AppendKPIData, which adds to the shared KPI data. Orders that are not inv_count are dropped by
 * OfType. IsCalcAbs tells subclasses whether the rule's dimension asks for absolute values.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.WhKPIData;
using SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.DTO;
using SCM.WMS7.Service.Common.Cache.Rule.WhKpi;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.GenerateKPIData.InvCountAccuracy
{
    public abstract class InvCountAccuracyBase
    {
        protected CrudRepositoryBase repo;
        private IWhKpiRuleRelatedData ruleRelatedData;

        public InvCountAccuracyBase(CrudRepositoryBase repo, IWhKpiRuleRelatedData ruleRelatedData)
        {
            this.repo = repo;
            this.ruleRelatedData = ruleRelatedData;
        }

        protected bool IsCalcAbs => ruleRelatedData.GetOrder().ASSESSMENT_DIMENSION == AssessmentDimension.AbsVal.OrdinalCode();

        public void AppendKPIData(IList<IWhKPIData> orders, KPIDataDTO kpiData)
        {
            var invCounts = orders.OfType<inv_count>().ToList();
            // Any IS_REC_COUNT other than "Y", null included, counts as a first count.
            var fstInvCountIds = invCounts.Where(x => x.IS_REC_COUNT != "Y").Select(x => x.INVCOUNT_ID).ToList();
            // With no ids of a kind, no detail query is run for it.
            if (fstInvCountIds.Any())
            {
                var data = repo.GetQueryableByQuery<inv_count_detail>(x => fstInvCountIds.Contains(x.INVCOUNT_ID) && x.INVCOUNT_STATUS_SC >= InvCountStatus.Counted, false);
                AppendKPIData(data, kpiData);
            }
            var recInvCountIds = invCounts.Where(x => x.IS_REC_COUNT == "Y").Select(x => x.INVCOUNT_ID).ToList();
            if (recInvCountIds.Any())
            {
                var data = repo.GetQueryableByQuery<inv_count_detail>(x => recInvCountIds.Contains(x.INVCOUNT_ID) && x.INVCOUNT_STATUS_SC >= InvCountStatus.Recounted, false);
                AppendKPIData(data, kpiData);
            }
        }

        protected abstract void AppendKPIData(IQueryable<inv_count_detail> query, KPIDataDTO kpiData);
    }
}
