using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Inv
{
    public partial class InvFunction
    {
        /// <summary>
        /// The stock records another system's allocation query returns for a move line (InvInfoService.94's
        /// Allocate: out channel, package, route). Nothing in the tree shows that query or its result rows, so a
        /// call refuses.
        /// </summary>
        public List<dynamic> GetInvDataPicKType(List<SCM.WMS7.DTO.CustomClass.CoreModal.InvMoveAllocateQuery> allocateQuery)
        {
            throw new NotSupportedException("InvFunction.GetInvDataPicKType is not in this tree.");
        }

        /// <summary>
        /// Books one such stock record onto the move line (same allocation as above); not in the tree, so a call
        /// refuses.
        /// </summary>
        public void UpdateInvMove(SCM.WMS7.DTO.CustomClass.CoreModal.MoveBeAllocated beAllocated, out bool isAllocate)
        {
            throw new NotSupportedException("InvFunction.UpdateInvMove is not in this tree.");
        }
    }
}
