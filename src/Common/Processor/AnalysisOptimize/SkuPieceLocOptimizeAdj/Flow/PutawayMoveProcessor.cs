/*
 * Runs the put-away step of the piece-location optimization by inheriting all its work from
 * PutDownMoveProcessor, overriding only the step it reports and the move type code it selects.
 */
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.AnalysisOptimize.Enum;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Common.Processor.AnalysisOptimize.SkuPieceLocOptimizeAdj.Flow
{
    /// <summary>
    /// 上架移动处理器: as the put-down step, over the put-away move orders (MOVE_TYPE_SC
    /// PiecePickLocOptimizePutaway).
    /// </summary>
    public class PutawayMoveProcessor : PutDownMoveProcessor
    {
        public PutawayMoveProcessor(ISkuPieceLocOptimizeAdjRelatedData relatedData, Quantum.Framework.IWmsWorkContext unity) : base(relatedData, unity)
        {
        }

        public override int Step { get => SkuPieceLocOptimizeAdjStatus.PutawayMove; }

        /// <summary>
        /// Code() gives the move type as the string held in MOVE_TYPE_SC.
        /// </summary>
        protected override string MoveType { get => AdjMoveType.PiecePickLocOptimizePutaway.Code(); }
    }
}
