/*
 * Rejects placing a SKU at a location when the distinct SKU_CLASS_ID values of its stock SKUs, its
 * cached in-transit SKUs and the target SKU, read from the sku table, would exceed
 * MAX_SKUCLASS_KINDS_QTY. It returns early without a target SKU or a positive limit.
 */
using SCM.WMS7.DTO.PO;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using System.Linq;

namespace SCM.WMS7.Service.Common.LocStrategy
{
    /// <summary>
    /// SKU种类种数限制
    /// </summary>
    public class LocStrategySkuTypeCountLimit : LocStrategyValidation
    {
        public LocStrategySkuTypeCountLimit(IWmsWorkContext unity) : base(unity)
        {
        }
        /// <summary>
        /// 检查SKU种类种数规则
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
            // Adding the target here makes its class count even when no stock or cache entry
            // shares it.
            InTransitSkuIds.Add(locStrategyData?.SkuId);
            var allSkuIds = new System.Collections.Generic.List<string>(invSkuIds);
            allSkuIds.AddRange(InTransitSkuIds);
            // Only sku rows whose id is in the combined list are read, so an id without a row adds
            // no class.
            var skuDatas = repo.GetQueryableByQuery<sku>(q => allSkuIds.Contains(q.SKU_ID), true).ToList();
            //库存中不同分类数
            int invSkuClassQty = skuDatas.Where(w => invSkuIds.Contains(w.SKU_ID) && w.SKU_CLASS_ID != skuDatas.First(f => f.SKU_ID == locStrategyData?.SkuId).SKU_CLASS_ID).Select(s => s.SKU_CLASS_ID).Distinct().Count();
            // Only allUniqueQty is compared with the limit; the stock count without the target's
            // class and this in-transit count appear only in the LocValidate_50 message. For
            // example, stock A(k1), cache B(k1) and target T(k2) give all 2, so a limit of 1
            // throws.
            int inTransitSkuClassQty = skuDatas.Where(w => InTransitSkuIds.Contains(w.SKU_ID)).Select(s => s.SKU_CLASS_ID).Distinct().Count();
            int allUniqueQty = skuDatas.Where(w => allSkuIds.Contains(w.SKU_ID)).Select(s => s.SKU_CLASS_ID).Distinct().Count();
            if (locModel.MAX_SKUCLASS_KINDS_QTY > 0 ? allUniqueQty > locModel.MAX_SKUCLASS_KINDS_QTY : false)
            {
                throw new BusinessException(
                  $"{C.R("LOC")}:{locModel.LOC},{C.R("CHECK")}{C.R("MAX_SKUCLASS_KINDS_QTY")}{C.R("失败")},{C.R("INV_QTY")}:{invSkuClassQty},{C.R("INTRANSIT_QUANTITY")}:{inTransitSkuClassQty},{C.R("CHECK_QTY")}:{allUniqueQty}", "LocValidate_50");
            }
        }
        /// <summary>
        /// 是否可用
        /// </summary>
        private bool IsValid()
        {
            return locModel?.MAX_SKUCLASS_KINDS_QTY > 0;
        }
    }
}
