/*
 * Keeps allocation away from any location that is the target TO_LOC of a move pick detail whose
 * MOVE_STATUS_SC is 10.
 */
using System;

namespace SCM.WMS7.Service.Common.AllocateCheckStrategy
{
    /// <summary>
    /// P1-85 EVMENIX_拣货_分配库位剔除移动单中目标库位
    /// </summary>
    public class ProhibitInvMoveAllocateToLocStrategy : AllocateCheckStrategyAbstrator
    {
        public ProhibitInvMoveAllocateToLocStrategy(Quantum.Framework.IWmsWorkContext unity) : base(unity) { }

        public override SCM.WMS7.DTO.Enum.AllocateCheckStrategy Strategy => SCM.WMS7.DTO.Enum.AllocateCheckStrategy.EVMENIX_拣货_分配库位剔除移动单中目标库位;

        public override string AppendWhere()
        {
            // Same form as the source-location strategy, but filters on TO_LOC instead of LOC.
            return " AND INV_LOT_LOC_LPN_CASE.LOC NOT IN (SELECT DISTINCT TO_LOC FROM INV_MOVE_PICK_DETAIL WHERE MOVE_STATUS_SC =10) ";
        }
    }
}
