/*
 * Preloads caches before excess allocation or stockup. Exceute takes the wave's stockup details,
 * fills the order cache for their distinct order ids, and then caches SKU info and packs under the
 * SKU owner. Unlike WaveAllocatePrepareDataProcess, it finds the SKU owner from the owner record
 * rather than the rows, and it registers no customers or locations.
 */
using Quantum.FrameWorkCore.ExceptionEx;

using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common.Cache;
using System.Linq;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.Processor.AdditionalProcess
{
    /// <summary>
    /// 波次超量分配/备货wms_shipping表单预处理流程
    ///  预处理需要被分配的订单、明细
    /// </summary>
    public partial class WaveExcessStockupPrepareDataProcess : IWaveExcessStockupDataProcessor
    {
        protected CacheShippingOrderRelatedData relatedData;       
        CacheOwnerInfo ownerInfo;
        CacheParterData partnerInfo;
        ISkuPackService skuPackService;
        CacheWaveTemplateData waveTemplateData;
        protected CacheLocationData locData;

        public WaveExcessStockupPrepareDataProcess(CacheShippingOrderRelatedData relatedData
            , CacheOwnerInfo ownerInfo
            , CacheParterData partnerInfo
            , ISkuPackService skuPackService
            , CacheWaveTemplateData waveTemplateData
            , CacheLocationData locData)
        {
            this.ownerInfo = ownerInfo;
            this.relatedData = relatedData;
            this.partnerInfo = partnerInfo;
            this.skuPackService = skuPackService;
            this.waveTemplateData = waveTemplateData;
            this.locData = locData;
        }

        public void Exceute(List<wave_stockup_detail> details)
        {
            // Returning on an empty list also keeps First() in PrepareSkuAndPack from running.
            if (details.Count == 0)
            {
                return;
            }

            List<string> shippingOrderIds = details.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
            this.PrepareOrder(details, shippingOrderIds);
            this.PrepareSkuAndPack(details);
        }

        /// <summary>
        /// Loads the orders with their process data and detail lines into the order cache.
        /// </summary>
        private void PrepareOrder(List<wave_stockup_detail> details, List<string> shippingOrderIds)
        {
            relatedData.Fill(shippingOrderIds, new List<shipping_order>(), new List<shipping_process>(), new List<shipping_process_list>(), new List<shipping_order_detail>());
        }

        private void PrepareSkuAndPack(List<wave_stockup_detail> vdetails)
        {
            // An owner with no record, or a record without SKU_OWNER_ID, leaves null here and
            // falls back to the row's OWNER_ID below.
            string skuOwnerId = this.ownerInfo.GetOwner(vdetails.First().OWNER_ID, false)?.SKU_OWNER_ID;           
            var skuIds = vdetails.Select(n => n.SKU_ID).Distinct().ToArray();
            if (skuOwnerId == null)
            {
                skuOwnerId = vdetails.First().OWNER_ID;
            }
            // Owner O1 whose record names SKU owner S1 caches its SKUs under S1; with no record
            // they are cached under O1.
            var ownerId = skuOwnerId;
            ownerInfo.CacheOutboundSkuInfos(ownerId, skuIds);

            this.PreparePack(skuIds, ownerId);
        }

        private void PreparePack(string[] skuIds, string ownerId)
        {
            // Reads the SKUs just cached under the same owner, so this must follow
            // CacheOutboundSkuInfos.
            List<string> packIds = ownerInfo.GetSkus(ownerId, skuIds)
                          .Select(n => n.PACK_ID).Distinct().ToList();
            skuPackService.Register2(packIds);
        }
    }
}
