/*
 * Runs the ABC analysis step of a pick-location optimisation order. A normal run accepts only the
 * Open or PartAnalysis statuses. It then deletes the order's earlier ABC results through the
 * analysis service before the base class stamps the step; cancel skips both. The step counts as
 * complete when analysis details exist or a caller has set the completion flag with SetIsComplate
 * beforehand.
 */
using System.Linq;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.Common.Processor.AnalysisOptimize.SkuPieceLocOptimizeAdj.Flow
{
    /// <summary>
    /// ABC分析处理器
    /// </summary>
    public partial class AnalysisProcessor : SkuPieceLocOptimizeAdjFlowAbstratorProcessor
    {
        private IABCAnalysisService abcAnalysisService;
        /// <summary>
        /// Set by SetIsComplate; lets the step count as complete even when no analysis detail rows
        /// exist.
        /// </summary>
        private bool isComplate = false;

        public AnalysisProcessor(Cache.ISkuPieceLocOptimizeAdjRelatedData relatedData, Quantum.Framework.IWmsWorkContext unity, IABCAnalysisService abcAnalysisService) : base(relatedData, unity)
        {
            this.abcAnalysisService = abcAnalysisService;
        }

        public override int Step { get => SkuPieceLocOptimizeAdjStatus.Analysis; }

        public void SetIsComplate(bool isComplate)
        {
            this.isComplate = isComplate;
        }

        protected override void DoProcess()
        {
            if (IsForward)
            {
                return;
            }

            CheckStatusCanAbcAnalysis();
            ClearAbcAnalysisResult();
        }
        private void CheckStatusCanAbcAnalysis()
        {
            if (Order.EXECUTE_STATUS.IsNotIn(SkuPieceLocOptimizeAdjStatus.Open, SkuPieceLocOptimizeAdjStatus.PartAnalysis))
            {
                throw new BusinessException(string.Format(C.R("零拣位优化调整:[{0}],非[开放,开始ABC分析]状态不允许操作"), relatedData.OrderId));
            }
        }

        protected override bool IsStepInCompleted()
        {
            // Either condition marks completion; IsStepNotInComplate below is its exact negation,
            // so the two never disagree.
            return relatedData.GetAnalysisDetails(false).Any() || isComplate;
        }

        protected override bool IsStepNotInComplate()
        {
            return !relatedData.GetAnalysisDetails(false).Any() && !isComplate;
        }

        /// <summary>
        /// 重新分析前清除本单的ABC分析结果
        /// </summary>
        private void ClearAbcAnalysisResult()
        {
            abcAnalysisService.DeleteDetails(relatedData.OrderId);
        }
    }
}
