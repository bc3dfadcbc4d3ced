/*
 * Rejects placing a SKU at a location when the distinct SKU_GROUP1 values of its stock SKUs, its
 * cached in-transit SKUs and the target SKU, read from sku_rule, would exceed the location's
 * MAX_SKUGROUP_KINDS_QTY. It does nothing without a target SKU or a positive limit.
 */
using SCM.WMS7.DTO.PO;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.LocStrategy
{
    /// <summary>
    /// 最大货品分组种数限制
    /// </summary>
    public class LocStrategySkuGroupCountLimit : LocStrategyValidation
    {
        public LocStrategySkuGroupCountLimit(IWmsWorkContext unity) : base(unity)
        {
        }
        /// <summary>
        /// 检查SKU数量
        /// </summary>
        public override void Check()
        {
            if (string.IsNullOrWhiteSpace(locStrategyData?.SkuId))
            {
                return;
            }
            if (!IsValid())
            {
                return;
            }
            var invSkuIds = Invs
                .Select(s => s.SKU_ID)
                .Distinct()
                .ToList();
            var InTransitSkuIds = NowCacheLocStrategyDatas[OperationType].Where(w => w.Loc == locStrategyData.Loc)
                .Select(s => s.SkuId)
                .Distinct()
                .ToList();
            // The target SKU joins the in-transit list so that its group is counted. Duplicates
            // across the two lists do not matter, because the lists are only used with Contains.
            InTransitSkuIds.Add(locStrategyData?.SkuId);
            var allSkuIds = new List<string>(invSkuIds);
            allSkuIds.AddRange(InTransitSkuIds);
            var skuDatas = repo.GetQueryableByQuery<sku_rule>(q => allSkuIds.Contains(q.SKU_ID), true).ToList();
            //库存中不同分组数
            int invSkuGroupQty = skuDatas.Where(w => invSkuIds.Contains(w.SKU_ID) && w.SKU_GROUP1 != skuDatas.First(f => f.SKU_ID == locStrategyData?.SkuId).SKU_GROUP1).Select(s => s.SKU_GROUP1).Distinct().Count();
            // The stock-only count leaves out the target's group; it and this in-transit count
            // only feed the message, and allUniqueQty alone decides. For example, stock A(g1) and
            // B(g2), cache C(g2) and target T(g3) give stock 2, in transit 2 and all 3, so a limit
            // of 2 throws LocValidate_60.
            int inTransitSkuGroupQty = skuDatas.Where(w => InTransitSkuIds.Contains(w.SKU_ID)).Select(s => s.SKU_GROUP1).Distinct().Count();
            int allUniqueQty = skuDatas.Where(w => allSkuIds.Contains(w.SKU_ID)).Select(s => s.SKU_GROUP1).Distinct().Count();
            if (locModel.MAX_SKUGROUP_KINDS_QTY > 0 ? allUniqueQty > locModel.MAX_SKUGROUP_KINDS_QTY : false)
            {
                throw new BusinessException(
                  $"{C.R("LOC")}:{locModel.LOC},{C.R("CHECK")}{C.R("MAX_SKUGROUP_KINDS_QTY")}{C.R("失败")},{C.R("INV_QTY")}:{invSkuGroupQty},{C.R("INTRANSIT_QUANTITY")}:{inTransitSkuGroupQty},{C.R("CHECK_QTY")}:{allUniqueQty}", "LocValidate_60");
            }
        }
        /// <summary>
        /// 策略是否可用
        /// </summary>
        private bool IsValid()
        {
            return locModel?.MAX_SKUGROUP_KINDS_QTY > 0;
        }
    }
}
