/*
 * Prepares the data for multi-lot stockup in a shipping wave. Order details are split into lot
 * groups using the stockup rule's inventory-filter fields, and a group's lot filters the
 * replenishments. Stockups and replenishments have blank LPN and case IDs replaced by a marker
 * value. Per-group order-detail maps are merged before the generate manager runs. The last step
 * applies the stockup details to the orders through the shared process and related-data objects
 * and commits once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.Contract.Log;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Repository;
using SCM.WMS7.RuleEngine.Base;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Outbound.Helper;
using Quantum.FrameWorkCore.ExceptionEx;
using Microsoft.Extensions.Primitives;
using Itms = Quantum.FrameWorkCore.WebUI.C;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store.Generate;
using SCM.WMS7.DTO.Msg;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.Model.Repository.Outbound;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy
{
    /// <summary>
    /// 店铺开启多批次备货
    /// </summary>
    public partial class ShippingWaveStoreMulitLotStockupStrategy : ShippingWaveStockupModeStrategyBase, IShippingWaveStockupModeStrategy
    {
        /// <summary>
        /// 分析已备货的商品
        /// </summary>
        /// <returns></returns>
        Dictionary<string, List<shipping_stockup_detail>> CalcStockuped(List<v_shipping_detail_list> allOrderDetails, List<shipping_stockup_detail> allUnCompletedStockups)
        {
            // Mutates the passed stockups in place, so blank and null LPN_ID or CASE_ID values end
            // up as the same DataNull.TheNull marker for the caller as well.
            allUnCompletedStockups.ForEach(stockuped =>
            {
                if (string.IsNullOrEmpty(stockuped.LPN_ID)) stockuped.LPN_ID = SCM.WMS7.DTO.Enum.DataNull.TheNull;
                if (string.IsNullOrEmpty(stockuped.CASE_ID)) stockuped.CASE_ID = SCM.WMS7.DTO.Enum.DataNull.TheNull;
            });

            // With either flag set, stockups are keyed by SKU_ID alone. Otherwise the key also
            // includes LOC, so one SKU picked from two locations gives two entries.
            if (IsTrackLpn || !IsNoTrackLpnMergeInvWithLpn)
            {
                return allUnCompletedStockups.GroupBy(n => n.SKU_ID)
                                             .ToDictionary(n => n.Key, n => n.ToList());
            }

            return allUnCompletedStockups.GroupBy(n => CommonMethod.GenerateUniqueKey(n.SKU_ID, n.LOC))
                                         .ToDictionary(n => n.Key, n => n.ToList());
        }

        /// <summary>
        /// 调整库存中不可分配补货
        /// </summary>
        /// <param name="allReplenishments"></param>
        void FormatUnConfirmReplenishments(Dictionary<string, List<replenishment>> allReplenishments)
        {
            // Like the stockup normalisation, this changes the replenishment objects in the map
            // directly and returns nothing.
            foreach (var kv in allReplenishments)
            {
                foreach (var replenishment in kv.Value) 
                {
                    if (string.IsNullOrEmpty(replenishment.FROM_LPN_ID)) replenishment.FROM_LPN_ID = SCM.WMS7.DTO.Enum.DataNull.TheNull;
                    if (string.IsNullOrEmpty(replenishment.FROM_CASE_ID)) replenishment.FROM_CASE_ID = SCM.WMS7.DTO.Enum.DataNull.TheNull;
                }    
            }
        }

        /// <summary>
        /// 批次合并订单明细
        /// </summary>
        /// <returns></returns>
        Dictionary<string, List<v_shipping_detail_list>> MergeGroupInfoCustomerOrderDetails(List<LotGroupInfo> groupInfos)
        {
            // With one group, its own map is returned as is rather than copied.
            if (groupInfos.Count == 0) return new Dictionary<string, List<v_shipping_detail_list>>();
            if (groupInfos.Count == 1) return groupInfos.First().CustomerOrderDetailMap;
            Dictionary<string, List<v_shipping_detail_list>> result = new Dictionary<string, List<v_shipping_detail_list>>();
            foreach (var groupInfo in groupInfos) 
            {
                foreach(var kv in groupInfo.CustomerOrderDetailMap)
                { 
                    // The first list seen for a key is stored by reference, and later groups
                    // AddRange into it. That group's CustomerOrderDetailMap therefore also gains
                    // the merged details.
                    if (!result.ContainsKey(kv.Key)) { result.Add(kv.Key, kv.Value); }
                    else { result[kv.Key].AddRange(kv.Value); }
                }   
            }
            return result;
        }

        /// <summary>
        /// 装饰备货明细
        /// </summary>
        /// <param name="customerOrderDetailMap"></param>
        /// <param name="allStockupDetails"></param>
        /// <returns></returns>
        private List<shipping_stockup_detail> DecoratorStockups(Dictionary<string, List<v_shipping_detail_list>> customerOrderDetailMap, List<shipping_stockup_detail> allStockupDetails)
        {
            // The merged map goes to the generate manager together with the strategy's unity,
            // Template, Customers and lineIdMap fields, and the manager's Generate result is
            // returned.
            var manager = ShippingWaveStockupGenerateManager.CreateInstance(unity, Template, Customers, customerOrderDetailMap, lineIdMap, allStockupDetails);
            return manager.Generate();
        }

        /// <summary>
        /// 按批次筛选补货
        /// </summary>
        /// <param name="replenishments"></param>
        /// <param name="lot"></param>
        /// <returns></returns>
        List<replenishment> GetReplenishmentsByLot(List<replenishment> replenishments, LotAttributeDTO lot)
        {
            // An empty list or a missing lot returns the same list instance unfiltered.
            if (replenishments.Count == 0 || lot == null) return replenishments;
            var query = CommonMethod.BuildConditionItems(lot, null, false);
            // Only lot attributes that produced condition items are applied, through a dynamic
            // Where. If none are produced, the input list is returned unchanged.
            if (query.Items.Count > 0) { return replenishments.AsQueryable().Where(query, "").ToList(); }
            return replenishments;
        }

        /// <summary>
        /// 缓存sku信息
        /// </summary>
        /// <param name="allSkuIds"></param>
        void CacheSkuInfo(List<string> allSkuIds)
        {
            // Loads SKU data for all the given IDs at once under SkuOwnerId.
            ownerInfo.CacheOutboundSkuInfoWithReps(SkuOwnerId, allSkuIds.ToArray());
        }

        /// <summary>
        /// 缓存包装信息
        /// </summary>
        /// <param name="packIds"></param>
        void CachePackInfo(List<string> packIds)
        {
            // Registers the pack IDs with the pack service in one call.
            skuPackService.Register2(packIds);
        }

        /// <summary>
        /// 根据批次字段分组订单
        /// </summary>
        /// <returns></returns>
        List<LotGroupInfo> LotGroupOrderDetails(List<v_shipping_detail_list> allOrderDetails)
        {
            //开启批次
            if (service.StockupRuleHasInvFilter)
            {
                // Only the rule's filter FIELD_IDs take part in the lot key. Any field that some
                // details fill and others leave empty makes CheckEmptyFields throw before
                // grouping.
                var emptyValueFields = CalcGroupLotKey(allOrderDetails, service.StockupRuleInvFilters.Select(n => n.FIELD_ID).ToList(), out var groupLotKeyShippingDetailMap);
                CheckEmptyFields(emptyValueFields);
                // Details with equal UniqueKey form one group, and its LotValue is taken from the
                // group's first detail. For example, three details keyed K1, K1, K2 give two
                // groups of two and one details.
                return groupLotKeyShippingDetailMap.GroupBy(n => n.Value.UniqueKey).Select(n => new LotGroupInfo() { LotValue = n.First().Value, OrderDetails = n.Select(m => m.Key).ToList() }).ToList();

            }
            // With no inventory filter there is a single group holding every detail, and its
            // LotValue stays unset.
            return new List<LotGroupInfo>() { new LotGroupInfo() { OrderDetails = allOrderDetails } };
        }

        /// <summary>
        /// 分析批次字段的值 得到订单明细对应的批次Key
        /// </summary>
        /// <param name="allOrderDetails"></param>
        /// <returns></returns>
        List<string> CalcGroupLotKey(List<v_shipping_detail_list> allOrderDetails, List<string> lotFields, out Dictionary<v_shipping_detail_list, LotAttributeValue> groupLotKeyShippingDetailMap)
        {
            groupLotKeyShippingDetailMap = new Dictionary<v_shipping_detail_list, LotAttributeValue>();
            List<string> fieldNames = new List<string>();
            List<string> emptyVauleFields = new List<string>();

            // The first pass must finish before keys are built, because every key uses the union
            // of non-empty fields across all details.
            List<object> flagRecordList = new List<object>();
            foreach (var orderDetail in allOrderDetails)
            {
                LotAttributeValue lotAttrValue = new LotAttributeValue();
                lotAttrValue.Lot = WmsAutoMapper.Mapper.Map<v_shipping_detail_list, LotAttributeDTO>(orderDetail);
                // VENDOR_ID is cleared so the vendor never takes part in the lot key.
                lotAttrValue.Lot.VENDOR_ID = null;
                // An empty SKU_PROPERTY is treated as "OK", so blank and "OK" details fall into
                // the same group.
                if (string.IsNullOrEmpty(lotAttrValue.Lot.SKU_PROPERTY)) lotAttrValue.Lot.SKU_PROPERTY = "OK";
                lotAttrValue.ValueFields = CommonMethod.GetValueFields(lotAttrValue.Lot, false, lotFields.ToArray());//获取字段值不为空的字段
                //统计建所有不为空的字段
                foreach (var item in lotAttrValue.ValueFields)
                {
                    // Builds the union in order of first appearance, so key field order is the
                    // same for every detail.
                    if (!fieldNames.Contains(item))
                    {
                        fieldNames.Add(item);
                    }
                }
                flagRecordList.Add(new
                {
                    OrderDetail = orderDetail,
                    LotValue = lotAttrValue
                });
            }

            foreach (dynamic keyValue in flagRecordList)
            {
                LotAttributeValue lotAttrValue = keyValue.LotValue;
                List<string> valueFields = lotAttrValue.ValueFields;
                // Every detail is given the same fieldNames list instance as its ValueFields.
                lotAttrValue.ValueFields = fieldNames; // 采用最大法则批次key 如：如果 [A批次 自定义批次1 自定义批次2 自定义批次3]  [B批次 空值 自定义批次2 空值]  [C批次 自定义批次1 空值 自定义批次3]  最后的计算结果是[A批次 自定义批次1 自定义批次2 自定义批次3]  [B批次 尾单 自定义批次2 尾单]  [C批次 自定义批次1 尾单 自定义批次3]
                // The detail's own fields are a subset of the union, so a count difference means
                // at least one field is missing. For example, with details filled in A,B and in A
                // alone, the union is [A,B] and B is reported as empty.
                if (lotAttrValue.ValueFields.Count != valueFields.Count)
                {
                    foreach (var item in fieldNames.Except(valueFields).ToArray())
                    {
                        if (!emptyVauleFields.Contains(item)) { emptyVauleFields.Add(item); }
                    }
                }
                // The key is built from all union fields, including ones this detail leaves empty.
                lotAttrValue.UniqueKey = CommonMethod.GenerateUniqueKey(lotAttrValue.Lot, lotAttrValue.ValueFields.ToArray());
                // Keyed by the detail object, so a detail listed twice makes Add throw.
                groupLotKeyShippingDetailMap.Add(keyValue.OrderDetail, lotAttrValue);
            }
            return emptyVauleFields;
        }

        /// <summary>
        /// 检查空字段规则
        /// </summary>
        void CheckEmptyFields(List<string> emptyValueFields)
        {
            // Any reported field aborts the whole wave with a BusinessException naming the fields
            // through their resource texts.
            if (emptyValueFields.Count > 0 && emptyValueFields.Count > 0)
            {
                throw new BusinessException(string.Format("{0}不支持空值和非空值同时出现", emptyValueFields.Select(n => Itms.R(n)).ToArray().Plain(null, ",")));
            }
        }

        /// <summary>
        /// 修改订单的状态
        /// </summary>
        void UpdateShippOrderStatus()
        {
            // Turns automatic change detection back on, so edits made below to tracked entities
            // are picked up when the unit of work commits.
            if (!unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled) unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = true;
            List<string> allOrderIds = service.AllOrderIds;

            List<shipping_order> shippingOrders = new List<shipping_order>();
            List<shipping_process> shippingProcesss = new List<shipping_process>();
            List<shipping_process_list> shippingProcessLists = new List<shipping_process_list>();
            List<shipping_order_detail> shippingOrderDetails = new List<shipping_order_detail>();
            // Loads orders, processes, process lists and order details for all wave orders in one
            // batch into these lists. The loop below then slices them per order instead of
            // querying each time.
            relatedData.Fill(allOrderIds, shippingOrders, shippingProcesss, shippingProcessLists, shippingOrderDetails);
            process.SetRelatedData(relatedData);
            process.SetIsProcessIgnoreStatus(true);
            // Auto-commit is off, so changes from every order stay pending until the single Commit
            // at the end.
            process.SetIsAutoCommit(false);
            process.BatchOperations();

            // Only orders that have stockup details are processed, and each gets its own slice of
            // the preloaded data before Exceute runs.
            foreach (var stockupGroup in stockupDetails.GroupBy(n => n.SHIPPING_ORDER_ID))
            {
                string orderId = stockupGroup.Key;
                relatedData.Register(orderId);
                relatedData.SetData(shippingOrders.FirstOrDefault(n => n.SHIPPING_ORDER_ID == orderId),
                   shippingProcesss.FirstOrDefault(n => n.ORDER_ID == orderId),
                   shippingProcessLists.Where(n => n.ORDER_ID == orderId).ToList(),
                   shippingOrderDetails.Where(n => n.SHIPPING_ORDER_ID == orderId).ToList());
                process.SetProcessData(stockupGroup.ToList());
                process.Exceute(stockupGroup.Key);
            }
            // Runs after all orders have been executed, and the commit follows it.
            process.Operations();
            unitofWork.Commit(true);
        }

    }
}
