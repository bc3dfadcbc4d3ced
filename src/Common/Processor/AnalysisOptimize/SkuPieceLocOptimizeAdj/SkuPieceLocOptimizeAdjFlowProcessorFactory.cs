/*
 * Maps a flow step code to the processor that handles it, resolving each one from the work
 * context's container. Seven step codes have processors; any other value throws a business error
 * that includes the number.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUIHelper;
using SCM.WMS7.Common.CommonTool.ClassExtensions;
using SCM.WMS7.Contract.WMS7.IService;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.Common.Processor.AnalysisOptimize.SkuPieceLocOptimizeAdj
{
    /// <summary>
    /// 生成处理工厂
    /// </summary>
    public class SkuPieceLocOptimizeAdjFlowProcessorFactory : ISkuPieceLocOptimizeAdjFlowProcessorFactory
    {
        private Quantum.Framework.IWmsWorkContext unity;
        /// <summary>
        /// 工厂
        /// </summary>
        /// <param name="unity"></param>
        public SkuPieceLocOptimizeAdjFlowProcessorFactory(Quantum.Framework.IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        public ISkuPieceLocOptimizeAdjFlowProcessor CreateProcess(int step)
        {
            switch (step)
            {
                // Each call asks the container for the processor, so its lifetime follows the
                // container registration. Processors carry per-run state such as the cancel flag
                // and the order id registered in their related data.
                case SkuPieceLocOptimizeAdjStatus.Analysis: return unity.Resolve<Flow.AnalysisProcessor>();
                case SkuPieceLocOptimizeAdjStatus.Adj: return unity.Resolve<Flow.AdjProcessor>();
                case SkuPieceLocOptimizeAdjStatus.PutDownMove: return unity.Resolve<Flow.PutDownMoveProcessor>();
                case SkuPieceLocOptimizeAdjStatus.PutawayMove: return unity.Resolve<Flow.PutawayMoveProcessor>();
                case SkuPieceLocOptimizeAdjStatus.Slotting: return unity.Resolve<Flow.SlottingProcessor>();
                case SkuPieceLocOptimizeAdjStatus.ReplenishmentSettingAdj: return unity.Resolve<Flow.ReplenishmentSettingAdjProcessor>();
                case SkuPieceLocOptimizeAdjStatus.Closed: return unity.Resolve<Flow.ClosedProcessor>();
            }
            throw new BusinessException(string.Format(C.R("零拣位优化调整步骤[{0}]没有处理器"), step));
        }
    }
}
