/*
 * Builds shipping orders from unconfirmed consumables usage records and plans their picks. Exceute
 * runs first: it adds a CONSUMP_CONFIRM = N condition to the search given to Init, loads matching
 * records that reference a part-shipped or shipped shipping order, and sets their CONSUMP_CONFIRM
 * to Y. GetProcessData then turns those records into one order per owner, and its overload
 * allocates order details against available inventory by owner and SKU.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor
{
    /// <summary>
    /// 线边工单生成出库单
    /// </summary>
    public class ConsumablesGenerateShippingOrderDetailProcess : IGenerateBatchShippingOrderProcess, ICommandProcessor
    {
        private OrderProcessor.AllocationProcessor allocationProc;

        private List<DTO.Edit.ShippingOrderEditDTO> shippingOrders;
        private List<consumables_history> consumablesHistorys;
        private CrudRepositoryBase repo;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public ConsumablesGenerateShippingOrderDetailProcess(CrudRepositoryBase repo, OrderProcessor.AllocationProcessor allocationProc, ISkuPackService skuPackService, CacheOwnerInfo cacheOwner)
        {
            this.repo = repo;
            this.allocationProc = allocationProc;
            this.skuPackService = skuPackService;
            this.cacheOwner = cacheOwner;
        }
        private ISkuPackService skuPackService;

        private QueryModel search;
        private CacheOwnerInfo cacheOwner;
        /// <summary>
        /// BuildSearch later adds to this same object's Items, so the caller's query model is
        /// changed as well.
        /// </summary>
        public void Init(QueryModel search)
        {
            this.search = search;
        }

        public List<DTO.Edit.ShippingOrderEditDTO> GetProcessData()
        {
            BuildData();
            return shippingOrders;
        }

        private void BuildData()
        {
            shippingOrders = new List<DTO.Edit.ShippingOrderEditDTO>();

            // One order per owner; e.g. three records for owner A and one for B give two orders
            // with three and one details.
            var result = consumablesHistorys.GroupBy(x => x.OWNER_ID);
            foreach (var item in result)
            {

                var orderDetails = item.Select(x =>
                 {
                     // Throws a BusinessException for a missing SKU, so the whole build stops
                     // instead of failing on sku.PACK_ID.
                     CheckSkuExists(x);
                     var sku = cacheOwner.GetSku(x.OWNER_ID, x.CONSUMABLES_ID);
                     // Loads the SKU's pack so EAPack below supplies the detail's UOM_ID.
                     skuPackService.Init(sku.PACK_ID);
                     var detail = new DTO.Edit.ShippingOrderDetailEditDTO();
                     // Copies matching fields from the record first; the assignments after it
                     // override SKU, name, quantity, pack and unit.
                     DTO.AutoMapper.Extend(detail, x);
                     detail.SKU_ID = x.CONSUMABLES_ID;
                     detail.SKU_NAME = x.CONSUMABLES_NAME;
                     detail.ORDER_QTY = x.USE_QTY;
                     detail.PACK_ID = sku.PACK_ID;
                     detail.UOM_ID = skuPackService.EAPack.UOM_ID;

                     return detail;
                 }).ToList();

                shippingOrders.Add(new DTO.Edit.ShippingOrderEditDTO()
                {
                    OWNER_ID = item.Key,
                    // The order's settings (its operation flow) are the SKU owner's, as on any shipping order.
                    SKU_OWNER_ID = cacheOwner.GetOwner(item.Key)?.SKU_OWNER_ID ?? item.Key,
                    ORDER_TYPE_SC = "Consumables",
                    ShippingOrderDetailList = orderDetails,
                });


            }
        }

        private void GetConsumablesHistorys()
        {
            // The search must already hold the CONSUMP_CONFIRM condition, which is why BuildSearch
            // runs first.
            var data = repo.GetQueryableByQuery<consumables_history>().Where(search, "");
            // Maps each record to the order IDs split from its comma-separated ORDER_ID; e.g.
            // "S1,S2" gives S1 and S2.
            Dictionary<consumables_history, List<string>> dic = new Dictionary<consumables_history, List<string>>();
            data.ForEach(a =>
            {
                dic.Add(a, a.ORDER_ID.Split(",").ToList());
            });
            var consumableOrderIds = dic.SelectMany(n => n.Value).Select(n => n).Distinct().ToList();
            var orderIds = repo.GetQueryableByQuery<shipping_order>(s => new List<int> { OrderStatus.PartShipped, OrderStatus.Shipped }.Contains(s.ORDER_STATUS_SC) && consumableOrderIds.Contains(s.SHIPPING_ORDER_ID)).Select(a => a.SHIPPING_ORDER_ID).ToList();
            // Keeps a record if any of its IDs belongs to a part-shipped or shipped order; e.g.
            // "S1,S2" with only S2 shipped is kept.
            consumablesHistorys = dic.Where(a => a.Value.Intersect(orderIds).Count() > 0).Select(a => a.Key).ToList();


        }
        void BuildSearch()
        {
            this.search.Items.Add(new ConditionItem()
            {
                Field = "CONSUMP_CONFIRM",
                Method = QueryMethod.Equal,
                Value = "N"
            });
        }
        public List<ShippingPickDetailQueryDTO> GetProcessData(List<shipping_order_detail> orderDetails)
        {
            // Search values come from the loaded records, with SKU_ID taken from CONSUMABLES_ID,
            // so consumablesHistorys must already be filled by Exceute.
            var searchParam = CommonMethod.BuildKeyOrGroupSearchParameters(consumablesHistorys, (field, d) => field == "OWNER_ID" ? d.OWNER_ID as object : d.CONSUMABLES_ID as object, true, "OWNER_ID", "SKU_ID");

            //可用库存明细
            var allInvs = repo.GetByPage<vinventory>(searchParam, "", true).ToList().GroupBy(n => n.GenerateUniqueKey("OWNER_ID", "SKU_ID")).ToDictionary(n => n.Key, n => n.ToList());

            List<ShippingPickDetailQueryDTO> shippingPickDetailList = new List<ShippingPickDetailQueryDTO>();
            // Details sharing owner and SKU are allocated together, keyed like the inventory
            // dictionary; groups with no available inventory produce no picks.
            foreach (var group in orderDetails.GroupBy(n => n.GenerateUniqueKey("OWNER_ID", "SKU_ID")).ToDictionary(k => k.Key, n => n.ToList()))
            {

                var details = group.Value;
                var firstDetail = group.Value.First();
                if (allInvs.ContainsKey(group.Key))
                {
                    //可分配库存
                    var inventorys = allInvs[group.Key];
                    // Requests the group's summed ORDER_QTY, counting null as zero; e.g. 5, null
                    // and 3 ask for 8.
                    shippingPickDetailList.AddRange(allocationProc.GenerateShippingPickDetails(details, inventorys, details.Sum(s => s.ORDER_QTY.GetValueOrDefault()), false));
                }
            }
            return shippingPickDetailList;
        }

        /// <summary>
        /// Order matters: the condition must be in the search before loading, and only loaded
        /// records are confirmed.
        /// </summary>
        public void Exceute()
        {
            this.BuildSearch();
            GetConsumablesHistorys();
            ConfirmConsumablesHistorys();
        }

        /// <summary>
        /// 记消耗记录单为已处理
        /// </summary>
        private void ConfirmConsumablesHistorys()
        {
            consumablesHistorys.ForEach(a =>
            {
                a.CONSUMP_CONFIRM = "Y";
            });
        }
        /// <summary>
        /// 检查货品是否存在
        /// </summary>
        void CheckSkuExists(consumables_history history)
        {
            var sku = cacheOwner.GetSku(history.OWNER_ID, history.CONSUMABLES_ID);
            if (sku == null)
            {
                throw new BusinessException(C.R("货主:[{0}],货品:[{1}]不存在或已删除").Fmt(history.OWNER_ID, history.CONSUMABLES_ID));
            }
        }
    }


}
