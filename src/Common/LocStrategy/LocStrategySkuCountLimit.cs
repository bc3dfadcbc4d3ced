/*
 * Rejects placing a SKU at a location when the number of distinct SKUs it would then hold exceeds
 * the location's MAX_SKU_KINDS_QTY. The count takes in stock already there, cached in-transit
 * entries for the same location and the target SKU itself.
 */
using SCM.WMS7.DTO.PO;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using System;
using System.Linq;

namespace SCM.WMS7.Service.Common.LocStrategy
{
    /// <summary>
    /// 最大货品种数限制策略
    /// </summary>
    public class LocStrategySkuCountLimit: LocStrategyValidation
    {
        public LocStrategySkuCountLimit(IWmsWorkContext unity) : base(unity)
        {
        }
        /// <summary>
        /// 检查SKU数量
        /// </summary>
        public override void Check()
        {
            // The SKU being placed always counts as one kind, even if it is already in stock,
            // because the stock and cache counts below both leave it out.
            int nowNeedLockSkuNumber = 1;//默认加上目标货品
            if (string.IsNullOrWhiteSpace(locStrategyData?.SkuId))
            {
                return;
            }
            if (!IsValid())
            {
                return;
            }
            var cacheSkuIds = NowCacheLocStrategyDatas[OperationType]
                .Where(w => w.Loc == locStrategyData.Loc && w.SkuId != locStrategyData.SkuId)
                .Select(s => s.SkuId)
                .Distinct()
                .ToList();
            // Stock SKUs already counted as in transit are left out here so that no kind is
            // counted twice. For example, stock {A,B,T}, cache {B,C} and target T give 1 here and
            // 2 in transit.
            decimal invQty = Invs
                .Where(w => w.SKU_ID != locStrategyData?.SkuId && !cacheSkuIds.Contains(w.SKU_ID))
                .Select(s => s.SKU_ID)
                .Distinct()
            .Count();
            decimal inTransitQty = cacheSkuIds.Count();
            var computeResult = CommonMethod.GetDecPlus(invQty, nowNeedLockSkuNumber, inTransitQty);
            // A limit of zero or less means no limit. The three counts pass through
            // CommonMethod.GetDecPlus, and the throw carries code LocValidate_30 with each count
            // in the message.
            if (locModel.MAX_SKU_KINDS_QTY > 0 ? computeResult > locModel.MAX_SKU_KINDS_QTY : false)
            {
                throw new BusinessException(
                   $"{C.R("LOC")}:{locModel.LOC},{C.R("CHECK")}{C.R("MAX_SKU_KINDS_QTY")}{C.R("失败")},{C.R("INV_QTY")}:{invQty},{C.R("INTRANSIT_QUANTITY")}:{inTransitQty},{C.R("CHECK_QTY")}:{computeResult}", "LocValidate_30");
            }
        }
        /// <summary>
        /// 策略是否可用
        /// </summary>
        private bool IsValid()
        {
            return locModel?.MAX_SKU_KINDS_QTY > 0;
        }
    }
}
