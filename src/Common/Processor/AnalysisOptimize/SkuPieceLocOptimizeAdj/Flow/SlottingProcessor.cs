/*
 * Judges the Slotting step of the SkuPieceLocOptimizeAdj flow from the order's slotting
 * adjustments. SlottingAdjs queries them through repo, IsDone treats PutawayComplete and Close as
 * finished, and the two step checks test all or any of them against IsDone. DoProcess does
 * nothing.
 */
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.AnalysisOptimize.SkuPieceLocOptimizeAdj.Provide;

namespace SCM.WMS7.Service.Common.Processor.AnalysisOptimize.SkuPieceLocOptimizeAdj.Flow
{
    /// <summary>
    /// 完成调整处理器: the slotting step is done when every slotting adjustment of the order
    /// (slotting_adj.SLOTTING_EXTERNAL_ID the order id) is PutawayComplete or Close.
    /// </summary>
    public class SlottingProcessor : SkuPieceLocOptimizeAdjFlowAbstratorProcessor, ISlottingDataProvide
    {
        private Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo;
        private List<slotting_adj_detail> processData;

        public SlottingProcessor(ISkuPieceLocOptimizeAdjRelatedData relatedData, Quantum.Framework.IWmsWorkContext unity, Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo) : base(relatedData, unity)
        {
            this.repo = repo;
        }

        public override int Step { get => SkuPieceLocOptimizeAdjStatus.Slotting; }

        public void SetProcessData(List<slotting_adj_detail> data)
        {
            this.processData = data;
        }

        protected override void DoProcess()
        {
        }

        /// <summary>
        /// Runs a fresh query on every access, so the two checks never share one list.
        /// </summary>
        private List<slotting_adj> SlottingAdjs
        {
            get
            {
                var orderId = relatedData.OrderId;
                return repo.GetByQuery<slotting_adj>(a => a.SLOTTING_EXTERNAL_ID == orderId);
            }
        }

        private static bool IsDone(slotting_adj adj)
        {
            // The status column is compared with Ordinal() of the enum members, not with a code
            // string.
            return adj.SLOTTING_ADJ_STATUS == SlottingAdjStatus.PutawayComplete.Ordinal() || adj.SLOTTING_ADJ_STATUS == SlottingAdjStatus.Close.Ordinal();
        }

        protected override bool IsStepInCompleted()
        {
            // All is true for an empty list, so an order with no slotting adjustments counts as
            // complete.
            return SlottingAdjs.All(IsDone);
        }

        protected override bool IsStepNotInComplate()
        {
            // True when no adjustment is done, and also true when there are none.
            return !SlottingAdjs.Any(IsDone);
        }
    }
}
