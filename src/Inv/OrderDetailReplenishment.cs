/*
 * Starts replenishment for one shipping order line. Init registers the order with the shared order
 * cache and stores the line number and candidate locations; Execute must come after it. Execute
 * checks that the line still has quantity to allocate, drops candidate locations that already have
 * an open replenishment, and then has the replenishment task service build previews and dispose
 * inventory for the SKU's configured replenishment locations. Reset clears the location list
 * between runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Common.Extensions;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common.Cache.Models;
using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.Service.Inv
{
    public class OrderDetailReplenishment : IOrderReplenishment
    {
        private CrudRepositoryBase repo;

        private CacheOwnerInfo ownerInfo;
        private CacheLocationData locInfo;
        private CacheShippingOrderRelatedData orderRelatedData;

        private IReplenishmentTaskService repTaskService;

        /// <summary>
        /// Line number passed to orderRelatedData.GetDetail in Execute.
        /// </summary>
        private decimal lineId;

        /// <summary>
        /// Candidate target locations; they decide whether Execute proceeds, while the targets
        /// themselves come from the SKU's replenishment settings.
        /// </summary>
        private List<string> locIds;
        public OrderDetailReplenishment(CrudRepositoryBase repo, 
            CacheOwnerInfo ownerInfo,
            CacheShippingOrderRelatedData orderRelatedData,
            IReplenishmentTaskService repTaskService, 
            CacheLocationData locInfo)
        {
            this.repo = repo;

            this.ownerInfo = ownerInfo;
            this.orderRelatedData = orderRelatedData;
            this.repTaskService = repTaskService;
            this.locInfo = locInfo;
        }

        public void Init(string orderId, decimal lineId, List<string> locIds)
        {
            // Registering the order lets GetDetail find the line later.
            orderRelatedData.Register(orderId, null);
            this.lineId = lineId;
            this.locIds = locIds;
        }

        public void Execute(string replenishmentTemplateId) 
        {
            //补货模板
            var replenishmentTemplate = repo.Get<replenishment_template>(n => n.REPLENISHMENT_TEMPLATE_ID == replenishmentTemplateId);



            // Nothing happens without a matching template or when locIds is empty.
            if (replenishmentTemplate != null && !StringHelper.IsEmpty(locIds))
            {
                //比对 分配
                var result = orderRelatedData.GetDetail(this.lineId);
                // Stops when the line is missing from the cache or has no quantity left to
                // allocate.
                if (result == null || this.IsAllocateOver(result))
                {
                    return;
                }

                // The SKU owner falls back to the order owner when empty.
                List<sku_replenishment> skuReplenishments = ownerInfo.GetSkuReplenishment(result.SKU_OWNER_ID ?? result.OWNER_ID, result.SKU_ID);
                if (skuReplenishments.Count > 0)
                {
                    List<string> existUpCompleteRepLocIds = this.GetUnCompleteReplenishmentLocIds();
                    // Locations that already have an unfinished replenishment are excluded; if
                    // none remain, nothing is generated.
                    locIds.RemoveAll(existUpCompleteRepLocIds);
                    if (locIds.Count == 0)
                    {
                        return;
                    }

                    // The distinct, non-empty LOC values of the SKU's settings are the targets
                    // that get previews.
                    string[] locs = skuReplenishments
                        .Select(n => n.LOC).Where(n => !string.IsNullOrEmpty(n)).Distinct().ToArray();

                    if (locs.Length > 0)
                    {
                        // Uncompleted replenishments are ignored here because those locations were
                        // already filtered out above.
                        repTaskService.SetOptions(new ReplenishmentPreviewOptions() { SpecifyMode = ReplenishmentMode.STD, IsIgnoreUncompletedReplenishment=true});

                        repTaskService.Init(replenishmentTemplate);
                       
                        var previewRequestList = new List<ReplenishmentPreViewRequestDTO>();
                        foreach (var loc in locs)
                        {
                            //目标地址补货策略
                            var replenishment = skuReplenishments.First(n => n.LOC == loc);
                            // For each target, the first setting with that LOC supplies the
                            // replenishment rule.
                            previewRequestList.AddRange(repTaskService
                                .GenerateRepPreView(replenishment, new ReplenishmentPreViewRequest() { 
                                    ShippingOrderId = result.SHIPPING_ORDER_ID,
                                    LineId = result.LINE_ID
                                }));
                        }

                        // Previews are turned into tasks and inventory is disposed only when at
                        // least one preview request came back.
                        if (previewRequestList.Count > 0)
                        {
                            List<ReplenishmentPreViewDTO> previewList = repTaskService.GeneratePre(previewRequestList);
                            repTaskService.DisposeInv(previewList);
                        }
                    }
                }
            }
        }

        public void Reset()
        {
            this.locIds = null;
        }

        private List<string> GetUnCompleteReplenishmentLocIds()
        {
            //处理过程中补货单已经生成 UnConfirm
            string[] completeStatus = new string[] {
                ReplenishmentStatus.Closed.ToString(),
                ReplenishmentStatus.Conmplete.ToString()  
            };
            // Finds the TO_LOC values among locIds of replenishments whose status is neither
            // Closed nor Conmplete, without duplicates.
            return this.repo.GetQueryableByQuery<replenishment>(n => (!completeStatus.Contains(n.REPLENISHMENT_STATUS_SC)) && this.locIds.Contains(n.TO_LOC), false)
                .Select(n => n.TO_LOC)
                .Distinct().ToList();


        }
        /// <summary>
        /// A line counts as fully allocated when its available quantity is exactly zero.
        /// </summary>
        private bool IsAllocateOver(shipping_order_detail detail)
        {
            //比对订单需求数量和已分配数量， 如果没分配完，继续，如果分配完就退出
            return detail.GetOrderAvailableQty() == 0;
        }

    }


}
