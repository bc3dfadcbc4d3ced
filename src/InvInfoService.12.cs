/*
 * Turns a replenishment into inventory work. InvMoveCreateAndOneKeyAllocate builds an inventory
 * move from the replenishment and hands the move service this instance's OccupyInvs, InvMoveInvs
 * and RotationRuleId. It then creates and allocates the move and stores the service's resulting
 * picks in InvMovePicks. The two public helpers each return a one-element list of putaway details.
 * One is built from a preview plus a returned inventory row, the other from the replenishment's
 * source location, LPN and case.
 */
namespace SCM.WMS7.Service
{
    using System.Collections.Generic;
    using Quantum.Framework;
    using Quantum.FrameWorkCore.BaseClass.Service;
    using Microsoft.EntityFrameworkCore;
    using SCM.WMS7.DTO.Edit;
    using SCM.WMS7.DTO.Other;
    using SCM.WMS7.DTO.Query;
    using SCM.WMS7.Model.Models;
    using SCM.WMS7.Service;
    using SCM.WMS7.Service.IService;
    using System.Linq.Expressions;
    using SCM.WMS7.Service.Inv;

    /// <summary>
    /// InvService
    /// </summary>
    public partial class InvInfoService :  BaseService, IOutboundInfoService
    {
        /// <summary>
        /// 补货明细的已占用库存数量，以From Lpn + From Case 为KEY，且随着一个补货单多个任务逐渐增加，后面的会忽略前面已分配的部分导致再次生成时候出现负库存。
        /// </summary>
        public Dictionary<string, decimal> OccupyInvs { get; set; }

        /// <summary>
        /// 创建时非为空
        /// </summary>
        public List<Model.Models.vinventory> InvMoveInvs { get; set; }

        /// <summary>
        /// 创建并生成移动任务
        /// </summary>
        private string InvMoveCreateAndOneKeyAllocate(IWmsWorkContext unity, replenishment rep)
        {
            var moveService = InvMoveService;
            // The two tuple items produced here are passed, in the same order, to
            // CreateAndOneClickAllocate below.
            var moveTuple = moveService.GenerateByReplenishment(rep, null);
            // Detection stays on and UDF saving is off. The shared OccupyInvs dictionary goes into
            // the options so the move service sees quantities already occupied by earlier tasks of
            // the same replenishment.
            var moveOptions = new InvMoveOptions
            {
                IsDisableDetect = false,
                InvPackId = rep.PACK_ID,
                RotationRuleId = RotationRuleId,
                IsSaveUdf = false,
                OccupyInvs = OccupyInvs
            };
            // Options and the candidate inventory list are set on the service before the
            // create-and-allocate call.
            moveService.SetOptions(moveOptions);
            moveService.SetInvMoveInvs(InvMoveInvs);
            var result = moveService.CreateAndOneClickAllocate(moveTuple.Item1, moveTuple.Item2);
            // Picks are read only after allocation, so they reflect what this call produced.
            InvMovePicks = moveService.Picks;
            return result;
        }

        /// <summary>
        /// PACK_QTY comes from the packQty argument rather than the preview. SKU_OWNER_ID copies
        /// OWNER_ID.
        /// </summary>
        public List<putaway_detail> SetPutawayDetail(ReplenishmentPreViewDTO replenishmentPreView, ReplenishmentRenturnInv inv, decimal ptQty, decimal packQty)
        {
            var putDetails = new List<putaway_detail>();
            var putDeetail = new putaway_detail();
            putDeetail.OWNER_ID = replenishmentPreView.OWNER_ID;
            putDeetail.SKU_OWNER_ID = putDeetail.OWNER_ID;
            putDeetail.SKU_ID = replenishmentPreView.SKU_ID;
            putDeetail.SKU_NAME = replenishmentPreView.SKU_NAME;
            putDeetail.PACK_ID = replenishmentPreView.PACK_ID;
            //任务包装量
            putDeetail.PACK_QTY = packQty;
            putDeetail.LOC = inv.LOC;
            putDeetail.LPN_ID = inv.LPN_ID;
            putDeetail.CASE_ID = inv.CASE_ID;
            putDeetail.PUTAWAY_QTY = ptQty;
            putDetails.Add(putDeetail);
            return putDetails;
        }

        /// <summary>
        /// RECEIPT_ID takes the replenishment id. LOC, LPN_ID and CASE_ID come from the FROM_
        /// fields, so the detail points at the replenishment's source.
        /// </summary>
        public List<putaway_detail> SetRepPutawayDetail(replenishment replenish, decimal ptQty)
        {
            var putDetails = new List<putaway_detail>();
            var putDeetail = new putaway_detail();
            putDeetail.RECEIPT_ID = replenish.REPLENISHMENT_ID;
            putDeetail.OWNER_ID = replenish.OWNER_ID;
            putDeetail.SKU_OWNER_ID = putDeetail.OWNER_ID;
            putDeetail.SKU_ID = replenish.SKU_ID;
            putDeetail.SKU_NAME = replenish.SKU_NAME;
            putDeetail.PACK_ID = replenish.PACK_ID;
            //任务包装量
            putDeetail.PACK_QTY = replenish.PACK_QTY;
            putDeetail.LOC = replenish.FROM_LOC;
            putDeetail.LPN_ID = replenish.FROM_LPN_ID;
            putDeetail.CASE_ID = replenish.FROM_CASE_ID;
            putDeetail.PUTAWAY_QTY = ptQty;
            putDetails.Add(putDeetail);
            return putDetails;
        }
    }
}
