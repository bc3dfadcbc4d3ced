/*
 * A store multi-lot stock-up variant that adjusts the base strategy through three flag overrides
 * and two checks. All shipping details of a SKU must share a single UOM. Each SKU in a detail
 * group must also have an inventory summary whose available quantity covers its undistributed
 * ordered quantity. Either failure throws a BusinessException with a translated message.
 */
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy;
using Quantum.Framework;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DAO;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Customized.SYVITIX
{
    public class ShippingWaveStoreMulitLotStockupStrategy : SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.ShippingWaveStoreMulitLotStockupStrategy
    {
        public ShippingWaveStoreMulitLotStockupStrategy(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override bool IsNoTrackLpnMergeInvWithLpn => false;

        protected override bool IsDistributeByUom => true;

        protected override bool IsReplenishmentPreAllocated => false;

        protected override void PreProcessSkuDetails(string skuId, List<v_shipping_detail_list> details, LotAttributeValue lotAttributeValue)
        {
            CheckUomUniqueInSameSku(skuId, details);
        }


        private void CheckUomUniqueInSameSku(string skuId, List<v_shipping_detail_list> details)
        {
            // Distinct counts null as one UOM_ID, so details that all lack a UOM pass, while one
            // set and one null give 2 and fail.
            var uomCount = details.Select(n => n.UOM_ID).Distinct().Count();
            if(uomCount > 1)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]出库明细单位不一致"), C.R("SKU_ID"), skuId));
            }
        }

        protected override void CheckOrderDetailAndInv(List<WaveOrderStockupDetail> detailGroupCustomer, Dictionary<string, SkuInv> skuInvSummarys)
        {
            foreach (var item in detailGroupCustomer.GroupBy(n => n.SKU_ID))
            {
                var skuid = item.Key;
                if (!skuInvSummarys.ContainsKey(skuid))
                {
                    throw new BusinessException(string.Format(C.R("{0}[{1}]没有可用库存"), C.R("SKU_ID"), skuid));
                }
                // A summary that is present but has a null AVAILABLE_QTY is treated as 0, so any
                // positive need fails.
                var skuAvailQty = skuInvSummarys[item.Key].AVAILABLE_QTY.GetValueOrDefault();
                var skuNeedQty = item.Sum(n => n.ORIGINAL_QTY - n.DISTRIBUTED_QTY); //预分配的情况下这应该用实际分配量，而不是原始量
                // Example: two lines for one SKU, with ORIGINAL_QTY 10 and DISTRIBUTED_QTY 4 plus
                // 5 and 0, need 11; an available quantity of 10 throws, and 11 passes.
                if (skuAvailQty < skuNeedQty)
                {
                    throw new BusinessException(string.Format(C.R("{0}[{1}]库存量[{2}]不足[{3}]"), C.R("SKU_ID"), skuid, skuInvSummarys[item.Key].AVAILABLE_QTY, item.Sum(n => n.ORIGINAL_QTY - n.DISTRIBUTED_QTY)));
                }
            }
        }
    }
}
