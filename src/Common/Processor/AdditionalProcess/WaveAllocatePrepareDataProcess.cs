/*
 * Preloads shared caches before a wave is allocated. Exceute takes the wave's detail rows and
 * records their distinct order ids. It then fills the order cache, caches SKU info and packs under
 * the first row's owner, and registers customers when the template allocates per customer. The two
 * inventory entry points register the distinct locations of candidate inventory. Empty input
 * returns early everywhere, and the virtual members let WaveStockupPrepareDataProcess add its own
 * steps.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.Processor.AdditionalProcess
{
    /// <summary>
    /// 波次分配wms_shipping表单预处理流程
    ///  预处理需要被分配的订单、明细
    /// </summary>
    public partial class WaveAllocatePrepareDataProcess : IWaveDataProcessor
    {
        /// <summary>
        /// The injected caches are only filled here; the allocation steps that follow read from
        /// them.
        /// </summary>
        protected CacheShippingOrderRelatedData relatedData;       
        protected CacheOwnerInfo ownerInfo;
        CacheParterData partnerInfo;
        ISkuPackService skuPackService;
        CacheWaveTemplateData waveTemplateData;
        protected CacheLocationData locData;

        public WaveAllocatePrepareDataProcess(CacheShippingOrderRelatedData relatedData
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
        
        /// <summary>
        /// 当前波次的shipping_order_id集合
        /// </summary>
        public List<string> DataShippingOrderIds { get; private set; }

        public virtual void Exceute(List<v_shipping_detail_list> vdetails)
        {
            // Returning here leaves DataShippingOrderIds as it was (null before any call), and
            // keeps First() in PrepareSkuAndPack away from an empty list.
            if (vdetails.Count == 0)
            {
                return;
            }

            // Rows for orders A, A and B give [A, B].
            List<string> orderIds = vdetails.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
            DataShippingOrderIds = orderIds;
            PrepareOrder(vdetails, orderIds);
            PrepareSkuAndPack(vdetails);
            // PrepareCustomer reads partner data through relatedData, which PrepareOrder has just
            // filled for these ids.
            PrepareCustomer(orderIds);
        }

        public virtual void ExceuteAllocateInvs(List<vinventory> invs)
        {            
            if (invs.Count == 0)
            {
                return;
            }

            PrepareInvLocs(invs);
        }

        public virtual void ExceuteOverAllocateInvs(List<sku_replenishment> skuReps,List<vinventory> invs)
        {
            // skuReps is not used here, and an empty invs list returns even when skuReps has rows;
            // the stockup subclass handles skuReps before calling this.
            if (invs.Count == 0)
            {
                return;
            }
            
            PrepareInvLocs(invs);
        }

        /// <summary>
        /// Loads the orders with their process data and detail lines into the order cache.
        /// </summary>
        protected virtual void PrepareOrder(List<v_shipping_detail_list> vdetails, List<string> orderIds)
        {
            relatedData.Fill(orderIds, new List<shipping_order>(), new List<shipping_process>(), new List<shipping_process_list>(), new List<shipping_order_detail>());
        }

        private void PrepareInvLocs(List<vinventory> invs)
        {
            // Distinct LOC values, so each location is registered once.
            List<string> locIds = invs.Select(n => n.LOC).Distinct().ToList();

            this.locData.RegisterIds(locIds);
        }

        private void PrepareSkuAndPack(List<v_shipping_detail_list> vdetails)
        {
            var skuIds = vdetails.Select(n => n.SKU_ID).Distinct().ToArray();
            // The owner comes from the first row only, preferring SKU_OWNER_ID over OWNER_ID, and
            // all SKUs are cached under it.
            var ownerId = vdetails.First().SKU_OWNER_ID ?? vdetails.First().OWNER_ID;
            ownerInfo.CacheOutboundSkuInfos(ownerId, skuIds);

            var isExceedAllocate = this.waveTemplateData.GetWaveTemplate().IsExceedAllocate();
            // When the template allows exceeding allocation, the same SKUs are also handed to
            // AddSkuReplenishment.
            if (isExceedAllocate)
            {
                ownerInfo.AddSkuReplenishment(ownerId, skuIds);
            }

            PreparePack(skuIds, ownerId);
        }

        private void PreparePack(string[] skuIds,string ownerId)
        {
            // Pack ids are read from the SKUs cached just above under the same owner, so this must
            // follow CacheOutboundSkuInfos.
            List<string> packIds = ownerInfo.GetSkus(ownerId, skuIds)
                          .Select(n => n.PACK_ID).Distinct().ToList();
            skuPackService.Register2(packIds);
        }

        protected virtual void PrepareCustomer(List<string> orderIds)
        {
            var templateData = this.waveTemplateData.GetWaveTemplate();
            // Without a template, or at any level other than customer, no customers are
            // registered.
            if (templateData != null)
            {
                if (templateData.ALLOCATED_LEVEL == AllocatedLevel.LevelCustomer.OrdinalCode())
                {
                    //登记shipping_order
                    HashSet<string> customerIds = new HashSet<string>();

                    foreach (var orderId in orderIds)
                    {
                        // GetParter takes no id and reads the order just registered, so the two
                        // calls must stay paired in this order.
                        relatedData.Register(orderId, null);

                        var customerId = relatedData.GetParter()?.CUSTOMER_ID;

                        // Orders with no partner or no customer id are skipped; the HashSet drops
                        // customers shared by several orders.
                        if (!string.IsNullOrEmpty(customerId))
                        {
                            customerIds.Add(customerId);
                        }
                    }

                    partnerInfo.RegisterCustomer(customerIds.ToArray());
                }
            }

        }
    }
}
