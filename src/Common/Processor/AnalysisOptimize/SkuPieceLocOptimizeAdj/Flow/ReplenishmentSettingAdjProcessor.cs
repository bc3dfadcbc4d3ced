using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Common.Processor.AnalysisOptimize.SkuPieceLocOptimizeAdj.Flow
{
    /// <summary>
    /// 补货设置调整处理器: the caller (the put-away of a piece-location move) decides whether the
    /// step is complete and says so with SetIsComplate.
    /// </summary>
    public class ReplenishmentSettingAdjProcessor : SkuPieceLocOptimizeAdjFlowAbstratorProcessor
    {
        private bool isComplate = false;

        public ReplenishmentSettingAdjProcessor(ISkuPieceLocOptimizeAdjRelatedData relatedData, Quantum.Framework.IWmsWorkContext unity) : base(relatedData, unity)
        {
        }

        public override int Step { get => SkuPieceLocOptimizeAdjStatus.ReplenishmentSettingAdj; }

        public void SetIsComplate(bool isComplate)
        {
            this.isComplate = isComplate;
        }

        protected override void DoProcess()
        {
        }

        protected override bool IsStepInCompleted()
        {
            return isComplate;
        }

        protected override bool IsStepNotInComplate()
        {
            return !isComplate;
        }
    }
}
