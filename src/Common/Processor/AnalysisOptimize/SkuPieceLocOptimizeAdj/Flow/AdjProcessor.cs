/*
 * Runs the adjustment step of a pick-location optimisation order. On a normal run it requires the
 * order to be in the analysis status and throws a business error otherwise. On cancel it skips
 * that check. The base class then stamps the step record and order status, treating the step as
 * complete exactly when the order has at least one detail row.
 */
using SCM.WMS7.Service.Common.Cache;
using System.Linq;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Common.CommonTool;
using SCM.WMS7.Contract.WMS7.IService;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Maps;

namespace SCM.WMS7.Service.Common.Processor.AnalysisOptimize.SkuPieceLocOptimizeAdj.Flow
{
    /// <summary>
    /// 调整处理器
    /// </summary>
    public partial class AdjProcessor : SkuPieceLocOptimizeAdjFlowAbstratorProcessor
    {
        public AdjProcessor(ISkuPieceLocOptimizeAdjRelatedData relatedData, Quantum.Framework.IWmsWorkContext unity) : base(relatedData, unity)
        {
        }

        public override int Step { get => SkuPieceLocOptimizeAdjStatus.Adj; }

        protected override void DoProcess()
        {
            if (IsForward)
            {
                return;
            }

            CheckStatus();
        }

        private void CheckStatus()
        {
            // Exact match only: any other status, including later ones, is refused.
            if (Order.EXECUTE_STATUS!= SkuPieceLocOptimizeAdjStatus.Analysis)
            {
                throw new BusinessException(string.Format(C.R("零拣位优化调整:[{0}],非分析完成状态不允许操作"), relatedData.OrderId));
            }
        }

        protected override bool IsStepInCompleted()
        {
            return relatedData.GetDetails().Any();
        }

        protected override bool IsStepNotInComplate()
        {
            return !relatedData.GetDetails().Any();
        }
    }
}
