/*
 * Rejects placing a SKU at a location that already holds a different SKU, either in positive stock
 * or in the cached in-transit entries for that location. With no target SKU it does nothing.
 */
using SCM.WMS7.DTO.PO;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using System.Linq;

namespace SCM.WMS7.Service.Common.LocStrategy
{
    /// <summary>
    /// SKU混放限制策略
    /// </summary>
    public class LocStrategySkuMixed : LocStrategyValidation
    {
        public LocStrategySkuMixed(IWmsWorkContext unity) : base(unity)
        {
        }
        /// <summary>
        /// 检查SKU混放
        /// </summary>
        public override void Check()
        {
            if (string.IsNullOrWhiteSpace(locStrategyData?.SkuId))
            {
                return;
            }
            var sameLocOtherSkuId = Invs
                .Any(a => a.SKU_ID != locStrategyData.SkuId);
            // The cache holds entries for many locations, so unlike Invs it must be filtered by
            // location here.
            var cacheLocOtherSkuId = NowCacheLocStrategyDatas[OperationType]
                .Any(a => a.Loc == locStrategyData.Loc && a.SkuId != locStrategyData.SkuId);
            if (sameLocOtherSkuId || cacheLocOtherSkuId)
            {
                // The message names the first other SKU found in stock and the first found in
                // transit; either one is empty when only the other source conflicts.
                throw new BusinessException(
                    $"{C.R("LOC")}：{locModel.LOC},{C.R("Common_000048")},{C.R("库存货品")}:{Invs.FirstOrDefault(f => f.SKU_ID != locStrategyData.SkuId)?.SKU_ID},{C.R("在途货品")}:{NowCacheLocStrategyDatas[OperationType].FirstOrDefault(f => f.Loc == locStrategyData.Loc && f.SkuId != locStrategyData.SkuId)?.SkuId}", "LocValidate_10");
            }
        }
    }
}
