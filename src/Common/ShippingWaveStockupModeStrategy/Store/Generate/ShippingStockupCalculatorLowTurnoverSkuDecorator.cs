/*
 * When the template allows partial all-pick, lines whose SKU has an owner rule with IS_AIR_EMBARGO
 * "Y" are switched to piece stock-up and tagged "LowTurnover". The case-and-piece LPN group later
 * uses that tag to exclude them. Lines already in pick mode keep their mode.
 */
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store.Generate
{
    /// <summary>
    /// 低周转SKU按件作业
    /// </summary>
    public class ShippingStockupCalculatorLowTurnoverSkuDecorator : ShippingWaveStockupGenerateDecorator
    {
        public ShippingStockupCalculatorLowTurnoverSkuDecorator(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override List<shipping_stockup_detail> Decorator(List<shipping_stockup_detail> details)
        {
            // The empty check also guards the First calls below.
            if (!IsPartAllPick || !details.Any())
            {
                return details;
            }

            // The owner comes from the first line only, preferring SKU_OWNER_ID, and rules for
            // every line's SKU are looked up under that one owner.
            var ownerId = !string.IsNullOrEmpty(details.First().SKU_OWNER_ID) ? details.First().SKU_OWNER_ID : details.First().OWNER_ID;
            var ruleSkuList = OwnerData.GetSkuRules(ownerId, details.Select(s => s.SKU_ID).Distinct().ToArray());

            //查询空运禁运且低周转SKU
            var ruleSkuDic = ruleSkuList.GroupBy(s => s.IS_AIR_EMBARGO != null && s.IS_AIR_EMBARGO.Equals(FlagEnum.Y.ToString())).ToDictionary(k => k.Key, v => v.Select(s => s.SKU_ID).ToList());
            // The key is true only for embargo "Y"; without a true group no line changes.
            if (ruleSkuDic.ContainsKey(true))
            {
                // 筛选低周转SKU的拣货明细
                var lowTurnoverDetails = details.Where(w => ruleSkuDic[true].Contains(w.SKU_ID) && w.STOCKUP_MODE != EnumStockupMode.PICK.ToString()).ToList();
                if (lowTurnoverDetails != null && lowTurnoverDetails.Any())
                {
                    lowTurnoverDetails.ForEach(f =>
                    {
                        f.STOCKUP_MODE = EnumStockupMode.PIECE.ToString();
                        f.SSD_UDF1 = "LowTurnover";
                    });
                }
            }

            return details;
        }
    }
}
