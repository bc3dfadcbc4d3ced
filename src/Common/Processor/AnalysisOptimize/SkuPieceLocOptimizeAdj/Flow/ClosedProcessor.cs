using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Common.Processor.AnalysisOptimize.SkuPieceLocOptimizeAdj.Flow
{
    /// <summary>
    /// 关闭处理器: closing is one step with no part status, complete as soon as it runs, so the
    /// order takes the Closed status.
    /// </summary>
    public class ClosedProcessor : SkuPieceLocOptimizeAdjFlowAbstratorProcessor
    {
        public ClosedProcessor(ISkuPieceLocOptimizeAdjRelatedData relatedData, Quantum.Framework.IWmsWorkContext unity) : base(relatedData, unity)
        {
        }

        public override int Step { get => SkuPieceLocOptimizeAdjStatus.Closed; }

        protected override void DoProcess()
        {
        }

        protected override bool IsStepInCompleted()
        {
            return true;
        }

        protected override bool IsStepNotInComplate()
        {
            return false;
        }
    }
}
