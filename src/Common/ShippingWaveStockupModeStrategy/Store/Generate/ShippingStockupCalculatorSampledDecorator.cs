/*
 * Holds the sampling switch and a step that flags LPN records as sampled when they carry any SKU
 * whose SKU_FEATURES is "10". With no Decorator override, Generate returns the wrapped lines
 * unchanged.
 */
using SCM.WMS7.DTO.Enum;
using Quantum.Applications;
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store.Generate
{
    /// <summary>
    /// 波次转库单是否抽检
    /// </summary>
    public class ShippingStockupCalculatorSampledDecorator : ShippingWaveStockupGenerateDecorator
    {
        public ShippingStockupCalculatorSampledDecorator(IWmsWorkContext unity) : base(unity)
        {
        }

        private bool IsValid => Template.IS_SAMPLED == FlagEnum.Y.ToString();

        public ShippingStockupCalculatorLpnDecorator CalculatorLpn { get; set; }

        /// <summary>
        /// The owner comes from the first line's OWNER_ID. Each empty stage returns with no
        /// changes: no lines, no matching SKUs, or no target LPNs.
        /// </summary>
        private void SampledIncludeValuableSku(List<wave_stockup_lpn_sampled_dtl> waveStockupLpnSampledDtls, List<shipping_stockup_detail> details)
        {
            if (details.Count == 0)
            {
                return;
            }

            var skuIds = OwnerData.GetSkus(details.First().OWNER_ID).Where(n => n.SKU_FEATURES == "10").Select(n => n.SKU_ID).ToArray();
            if (skuIds.Length == 0)
            {
                return;
            }

            var toLpnIds = details.Where(n => skuIds.Contains(n.SKU_ID)).Select(n => n.TO_LPN_ID).Distinct().ToArray();
            if (toLpnIds.Length == 0)
            {
                return;
            }

            // Records are changed in place, so the caller's list carries the "Y" flags; records
            // for other LPNs keep their value.
            foreach (var v in waveStockupLpnSampledDtls.Where(n => toLpnIds.Contains(n.LPN_ID)))
            {
                v.IS_SAMPLED = FlagEnum.Y.ToString();
            }
        }
    }
}
