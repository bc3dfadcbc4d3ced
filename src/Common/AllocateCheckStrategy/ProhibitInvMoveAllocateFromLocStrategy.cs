/*
 * Keeps allocation away from any location that is the source LOC of a move pick detail whose
 * MOVE_STATUS_SC is 10.
 */
using Quantum.Framework;
using System;

namespace SCM.WMS7.Service.Common.AllocateCheckStrategy
{
    /// <summary>
    /// P1-76 EVMENIX_拣货禁出移库的移动单库位
    /// </summary>
    public class ProhibitInvMoveAllocateFromLocStrategy : AllocateCheckStrategyAbstrator
    {
        public ProhibitInvMoveAllocateFromLocStrategy(IWmsWorkContext unity) : base(unity)
        {
        }

        public override SCM.WMS7.DTO.Enum.AllocateCheckStrategy Strategy => SCM.WMS7.DTO.Enum.AllocateCheckStrategy.EVMENIX_拣货禁出移库的移动单库位;

        public override string AppendWhere()
        {
            // Leading and trailing spaces let the fragment be joined directly onto the existing
            // WHERE text.
            return " AND INV_LOT_LOC_LPN_CASE.LOC NOT IN (SELECT DISTINCT LOC FROM INV_MOVE_PICK_DETAIL WHERE MOVE_STATUS_SC =10) ";
        }
    }
}
