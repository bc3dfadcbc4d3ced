/*
 * Narrows putaway candidates to locations near existing stock of the same owner, SKU and external
 * lot. The position of one such stock location seeds CalcAdjacentLocService. Empty candidates and
 * mixed-stock candidates that pass the owner and receipt checks are ranked separately by that
 * service, and the two rankings are concatenated.
 */
using Quantum.FrameWorkCore.Log;
using Quantum.Framework;
using SCM.Contract.Common;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.SuggestLoc.PutawayStrategy;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.LocationManage;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;

/// <summary>
/// 查找相同Sku/批次/批次属性6的一个货位
/// 除去以上货位,剩下货位中查找距离相同Sku的货位最近的货位
/// </summary>
namespace SCM.WMS7.Service.Common.PutawayLoc.CustomizedFunction
{
   public class SameSkuLotAdjacentLocFunction:PutawayConfigureRuleStrategy
    {
        private Quantum.FrameWorkCore.EFEx.CrudRepositoryBase dataContext => aini;
        public SameSkuLotAdjacentLocFunction(IWmsWorkContext unity)
            :base(unity)
        {
        }
        public override List<string> BuildLoc(SuggestLocRequestDTO request)
        {
            List<string> locIds = base.BuildLoc(request);
            if (!locIds.Any())
            {
                return locIds;
            }
            List<string> sameSkuLotLocIds= GetSameSkuLotLocIds(request);
            if (!sameSkuLotLocIds.Any())
            {
                // With no existing stock of this lot there is no anchor position, so nothing is
                // suggested at all.
                return new List<string>();
            }
            // Only the first matching stock location anchors the search; if it is not in the
            // location table the start index becomes 0.
            int ptLogicalLoc = GetPtLogicalLoc(sameSkuLotLocIds.FirstOrDefault());
            List<string> emptyLocIds= GetEmptyLocIds(locIds);
            // Mixed candidates are those already holding other stock: neither empty nor holding
            // this lot.
            List<string> mixLocIds = locIds.Except(sameSkuLotLocIds).Except(emptyLocIds).ToList();
            mixLocIds = FilterMixLocIds(mixLocIds,request.CustomerId);
            CalcAdjacentLocService calcService = unity.Resolve<CalcAdjacentLocService>();
             // InitStartIndex must run before both CalcAdjacentLocByPtLogicalLoc calls so each
             // ranking measures from the same position.
             calcService.InitStartIndex(ptLogicalLoc);
            List<string> emptyLocQuery= calcService.CalcAdjacentLocByPtLogicalLoc(emptyLocIds);
            List<string> mixLocQuery = calcService.CalcAdjacentLocByPtLogicalLoc(mixLocIds);
            // Empty locations come first; Union keeps first occurrence and drops any duplicate
            // from the mixed list.
            return emptyLocQuery.Union(mixLocQuery).ToList();
        }

        private List<string> GetEmptyLocIds(List<string> locIds)
        {
            return dataContext.GetQueryableByQuery<v_empty_location>(x => locIds.Contains(x.LOC)).Select(x=>x.LOC).ToList();
        }

        /// <summary>
        /// 过滤货位
        /// 有以下几种情况不能存放
        /// 1.货主不一致
        /// 2.入库单未关闭或取消
        /// </summary>
        /// <param name="locIds"></param>
        /// <param name="CustomerId"></param>
        /// <returns></returns>
        private List<string> FilterMixLocIds(List<string> locIds,string CustomerId)
        {
            //过滤出存在库存的Loc
            var invList = dataContext.GetQueryableByQuery<vinventory_lot>(x => locIds.Contains(x.LOC)
            && x.INV_QTY > 0)
                 .Select(x => new { x.LOC, x.RECEIPT_ID, x.LOT_ATTR13 })
                 .ToList();
            // Candidates without positive stock never reach the result, since locations are taken
            // only from these rows.
            if (invList.IsEmpty())
            {
                return new List<string>();
            }
            List<string> invReceiptIds= invList.Select(x => x.RECEIPT_ID).Distinct().ToList();
            // Receipts in any status other than Closed or Cancelled count as still open.
            List<int> status = new List<int>() { CommonStatus.Closed, CommonStatus.Cancelled };
            List<string> unReceiptIds = dataContext.GetQueryableByQuery<receipt>(x => invReceiptIds.Contains(x.RECEIPT_ID) && !status.Contains(x.RECEIPT_STATUS_SC))
                .Select(x => x.RECEIPT_ID)
                .ToList();
            // A location survives only if none of its stock rows belongs to an open receipt and at
            // least one row has LOT_ATTR13 equal to CustomerId. Example: rows from a closed
            // receipt tagged with the customer keep the location; one row from an open receipt
            // removes it.
            return invList.GroupBy(x => x.LOC).Where(x => {
                List<string> curReceiptIds = x.Select(c => c.RECEIPT_ID).ToList();
                List<string> lot13LotAttrs = x.Select(d => d.LOT_ATTR13).ToList();
                return !unReceiptIds.Intersect(curReceiptIds).Any() && lot13LotAttrs.Contains(CustomerId);
            }).Select(x => x.Key).ToList();
        }

        /// <summary>
        /// 根据条件查找货位
        /// Sku+批次+批次属性6
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        private List<string> GetSameSkuLotLocIds(SuggestLocRequestDTO request)
        {
            // Matches on owner, SKU and request.Lot.EXTERNAL_LOT with quantity above zero; the
            // same location can appear once per matching stock row.
            return dataContext.GetQueryableByQuery<vinventory_lot>(
               x => x.OWNER_ID == request.OwnerId
               && x.SKU_ID == request.SkuId
               && x.EXTERNAL_LOT == request.Lot.EXTERNAL_LOT
               && x.INV_QTY > 0)
               .Select(x => x.LOC)
               .ToList();
        }

        /// <summary>
        /// 基于Loc查找pt_logical_loc
        /// </summary>
        /// <param name="locId"></param>
        /// <returns></returns>
        private int GetPtLogicalLoc(string locId)
        {
            location locEntity = dataContext.GetByID<location>(locId);
            if (locEntity == null)
            {
                return 0;
            }
            return locEntity.PT_LOGICAL_LOC.ToInt();
        }
    }
}
