/*
 * Decides whether the PutDownMove step of the SkuPieceLocOptimizeAdj flow has finished. GetMoves
 * takes the order's moves of the step's move type from relatedData. When move pick details were
 * set, it swaps in the move that invMoveRelatedData currently holds. IsStepInCompleted and
 * IsStepNotInComplate both judge from that list, while DoProcess does nothing.
 */
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.AnalysisOptimize.Enum;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Common.Processor.AnalysisOptimize.SkuPieceLocOptimizeAdj.Flow
{
    /// <summary>
    /// 下架移动处理器: the put-down step follows the put-down move orders that the optimisation
    /// created for the order (MOVE_TYPE_SC PiecePickLocOptimizePutdown, EXTERNAL_MOVE_ID the order id).
    /// </summary>
    public class PutDownMoveProcessor : SkuPieceLocOptimizeAdjFlowAbstratorProcessor
    {
        private CacheInvMoveRelatedData invMoveRelatedData;
        private List<inv_move_pick_detail> processData;

        public PutDownMoveProcessor(ISkuPieceLocOptimizeAdjRelatedData relatedData, Quantum.Framework.IWmsWorkContext unity) : base(relatedData, unity)
        {
        }

        public override int Step { get => SkuPieceLocOptimizeAdjStatus.PutDownMove; }

        /// <summary>
        /// Virtual: GetMoves filters on whatever value a derived class returns here.
        /// </summary>
        protected virtual string MoveType { get => AdjMoveType.PiecePickLocOptimizePutdown.Code(); }

        public void SetInvMoveRelatedData(CacheInvMoveRelatedData invMoveRelatedData)
        {
            this.invMoveRelatedData = invMoveRelatedData;
        }

        public void SetProcessData(List<inv_move_pick_detail> processData)
        {
            this.processData = processData;
        }

        protected override void DoProcess()
        {
        }

        /// <summary>
        /// The step's move orders; the move being confirmed now counts with its status in memory.
        /// </summary>
        private List<inv_move> GetMoves()
        {
            var orderId = relatedData.OrderId;
            var moves = relatedData.GetInvMoves(m => m.EXTERNAL_MOVE_ID == orderId && m.MOVE_TYPE_SC == MoveType);
            // The current move is used only when process data is non-empty and invMoveRelatedData
            // was set; otherwise the queried moves are returned as they are.
            var current = processData != null && processData.Any() ? invMoveRelatedData?.GetOrder() : null;
            // Replaces the queried copy of the current move by MOVE_ID, or appends it when the
            // query missed it: queried A and B plus current B give A and the in-memory B.
            return current == null ? moves : moves.Where(m => m.MOVE_ID != current.MOVE_ID).Append(current).ToList();
        }

        protected override bool IsStepInCompleted()
        {
            var moves = GetMoves();
            // Needs at least one move, with every move Confirmed or Closed; with no moves the step
            // never counts as complete.
            return moves.Any() && moves.All(m => m.MOVE_STATUS_SC == InvMoveStatus.Confirmed || m.MOVE_STATUS_SC == InvMoveStatus.Closed);
        }

        protected override bool IsStepNotInComplate()
        {
            // True while no move is PartConfirmed or Confirmed; an empty list or only Closed moves
            // also give true.
            return !GetMoves().Any(m => m.MOVE_STATUS_SC == InvMoveStatus.PartConfirmed || m.MOVE_STATUS_SC == InvMoveStatus.Confirmed);
        }
    }
}
