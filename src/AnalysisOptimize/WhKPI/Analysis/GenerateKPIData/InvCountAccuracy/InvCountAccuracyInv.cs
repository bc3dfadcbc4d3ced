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
    }
}
