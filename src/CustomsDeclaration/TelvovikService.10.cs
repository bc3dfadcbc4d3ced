/*
 * Receives a quantity of one SKU against a receipt and, inside one deferred transaction, turns
 * what was received into a new outbound shipping order that is created, allocated and picked in
 * the same call. A per-receipt/SKU lock is taken first, and the receiving run yields
 * receipt_detail_history rows. Each row becomes an order line, and an extra line for the pallet
 * SKU is added; the goods lines are then picked from those received rows and the pallet line from
 * available inventory. Commits are held back from just before receiving until after picking, so
 * everything is written by one final Commit, and a background trigger runs afterwards. CheckOrder
 * and CheckDetails are stand-alone validators that throw BusinessException on a bad order or
 * detail list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;

using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api.Telvovik;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor.AdditionalProcess;
using SCM.WMS7.Service.Common.Processor.GenerateReceiptDetailHistoryProcess;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;

using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;

using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using SCM.WMS7.Service.Outbound;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class TelvovikService:BaseService, ITelvovikService
    {
        public ReceivingResult ReceivingTransferToOutsideWarehouse(ReceivingDZeroOutWarehouseApiDTO receivingDZeroOutWarehouseParam)
        {
            // The same qty drives the receiving run, the pallet-line count in BuildPalletSkuDetail
            // and TotalReceivedQty in the result.
            var qty = receivingDZeroOutWarehouseParam.qty;
            // Lock is keyed by "Receiving", the receipt id and the SKU id, with one retry; the
            // using declaration keeps it held until the method returns, so it covers the final
            // commit and the trigger start.
            using var quantumLock =
                FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Receiving",
                    receivingDZeroOutWarehouseParam.receiptId, null,
                    FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes,
                    receivingDZeroOutWarehouseParam.skuId);
            var whconfig = CommonMethod.GetCurrentWhConfig(_unity);
            // The warehouse id is set before Lock() so the lock is taken for the current
            // warehouse.
            quantumLock.SetWhId(whconfig.WH_GID);
            quantumLock.Lock(); //锁定

            #region data verify

            // Fails early with a BusinessException naming the receipt and SKU when
            // v_receipt_detail_list has no row for that pair.
            if (!_repo.GetQueryableByQuery<v_receipt_detail_list>(s =>
                s.RECEIPT_ID == receivingDZeroOutWarehouseParam.receiptId &&
                s.SKU_ID == receivingDZeroOutWarehouseParam.skuId, false).Any())
                throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("RECEIPT_ID") +
                                            receivingDZeroOutWarehouseParam.receiptId + "，" +
                                            Quantum.FrameWorkCore.WebUI.C.R("SKU_ID") +
                                            receivingDZeroOutWarehouseParam.skuId + "不存在");

            #endregion

            // Target location, LPN and case for the received stock; the first key part is left
            // null.
            var invKeyDto = new InvKeyDTO(null, receivingDZeroOutWarehouseParam.toLoc,
                receivingDZeroOutWarehouseParam.toLpnId, receivingDZeroOutWarehouseParam.toCaseId);

            var receivingGenerateDataProcess = _unity.Resolve<DefaultReceivingGenerateDataProcess>();
            var userPerformanceReceivingAdditionalProcess = _unity.Resolve<UserPerformanceReceivingAdditionalProcess>();
            LotAttributeInfo lotAttributeInfo = null;
            // Lot attributes are only passed when the caller gives a lot; OnlyPartLot marks it as
            // a partial lot.
            if (receivingDZeroOutWarehouseParam.skuLot != null)
            {
                lotAttributeInfo = new LotAttributeInfo
                {
                    Lot = receivingDZeroOutWarehouseParam.skuLot,
                    OnlyPartLot = true,
                };
            }

            // Line ids are set before Init, so Init runs with them already in place.
            receivingGenerateDataProcess.SetLineIds(receivingDZeroOutWarehouseParam.lineIds);
            receivingGenerateDataProcess.Init(receivingDZeroOutWarehouseParam.receiptId,
                receivingDZeroOutWarehouseParam.skuId, qty, receivingDZeroOutWarehouseParam.receivingInfo, invKeyDto);

            var receivingProcess = _unity.Resolve<ReceivingProcessor>();
            userPerformanceReceivingAdditionalProcess.Init(receivingDZeroOutWarehouseParam.userIds);

            SetReceivedQtyMap(receivingGenerateDataProcess, qty);

            //暂停事务提交
            _unitOfWorkWrap.ProhibitCommit();

            // After this call, receivingProcess.Data holds the receipt_detail_history rows that
            // the rest of the method reads.
            ManualReceiving(receivingGenerateDataProcess, userPerformanceReceivingAdditionalProcess, receivingProcess,
                receivingDZeroOutWarehouseParam.receiptId, receivingDZeroOutWarehouseParam.skuId, lotAttributeInfo,
                null, null, null);
            var orderDetailPositionIndex = 1;
            var orderId = receivingDZeroOutWarehouseParam.orderEditDto.SHIPPING_ORDER_ID;
            foreach (var receiptDetailHistory in receivingProcess.Data)
            {
                var sode = AutoMapperTool.Map<receipt_detail_history, ShippingOrderDetailEditDTO>(receiptDetailHistory);
                sode.SHIPPING_ORDER_ID = orderId;
                sode.LINE_ID = orderDetailPositionIndex;
                sode.ORDER_STATUS_SC = OrderStatus.New.ToString();
                // Each order line asks for exactly what that history row received.
                sode.ORIGINAL_QTY = receiptDetailHistory.RECEIVED_QTY;
                sode.ORDER_QTY = receiptDetailHistory.RECEIVED_QTY;
                receivingDZeroOutWarehouseParam.orderEditDto.ShippingOrderDetailList.Add(sode);
                orderDetailPositionIndex++;
            }

            // The pack is looked up on the received SKU, but the line is written for palletSkuId.
            var palletSkuDetail = BuildPalletSkuDetail(receivingDZeroOutWarehouseParam.ownerId,
                receivingDZeroOutWarehouseParam.skuId, receivingDZeroOutWarehouseParam.palletSkuId,
                receivingDZeroOutWarehouseParam.qty);
            palletSkuDetail.SHIPPING_ORDER_ID = orderId;
            palletSkuDetail.LINE_ID = orderDetailPositionIndex;
            receivingDZeroOutWarehouseParam.orderEditDto.ShippingOrderDetailList.Add(palletSkuDetail);


            //创建出库单
            var vorderEditDto = receivingDZeroOutWarehouseParam.orderEditDto;
            var shippingOrderService = _unity.Resolve<IService.IShippingOrderService>();
            // Keeps CreateOrder inside the held-back transaction instead of committing on its own.
            shippingOrderService.SetIsAutoCommit(false);
            shippingOrderService.CreateOrder(vorderEditDto);

            #region Pick

            // Reads the order data that CreateOrder built; its details feed both kinds of pick
            // generation below.
            var data = shippingOrderService.GetShippingrRelatedData();
            //配置加放大系数
            var settingDeciamlValue =
                CacheSysSetting.GetSettingDeciamlValue(_unity, "SYS-10010");
            var details = data.GetDetails();
            // Available stock of the pallet SKU for this owner, ordered by external lot, produce
            // date, LOT_ATTR02 and then LOT_ATTR03.
            var vinventories = _repo.GetQueryableByQuery<vinventory>(n => n.OWNER_ID == receivingDZeroOutWarehouseParam.ownerId && n.SKU_ID == receivingDZeroOutWarehouseParam.palletSkuId && n.AVAILABLE_QTY > 0, true).OrderBy(n => n.EXTERNAL_LOT).ThenBy(n => n.PRODUCE_DATE).ThenBy(n => n.LOT_ATTR02).ThenBy(n => n.LOT_ATTR03).ToList();

            var vaildStatus = new[] { OrderStockupStatus.New, OrderStockupStatus.PartStockup };
            // Open stockup rows (New or PartStockup) for the pallet SKU, passed to
            // StockVinventoryNew together with the inventory.
            var stockups = _repo.GetQueryableByQuery<shipping_stockup_detail>(n =>
                n.OWNER_ID == receivingDZeroOutWarehouseParam.ownerId &&
                n.SKU_ID == receivingDZeroOutWarehouseParam.palletSkuId && vaildStatus.Contains(n.STOCKUP_STATUS_SC), true).ToList();
            var outboundFunction = _unity.Resolve<OutboundFunction>();

            var cacheOwner = _unity.Resolve<CacheOwnerInfo>();
            var rule = _unity.Resolve<CacheRuleInfo>();
            cacheOwner.RegisterSku(receivingDZeroOutWarehouseParam.ownerId,
                receivingDZeroOutWarehouseParam.palletSkuId);
            // The SKU's stockup rule is used if it has one; otherwise the owner's rule applies.
            // RegisterSku is called first so that GetSkuRule can find the SKU.
            var stockupRuleId = cacheOwner.GetSkuRule(receivingDZeroOutWarehouseParam.ownerId,
                    receivingDZeroOutWarehouseParam.palletSkuId)?.STOCKUP_RULE_ID;
            stockupRuleId = stockupRuleId ??
                            cacheOwner.GetOwner(receivingDZeroOutWarehouseParam.ownerId, false)?.STOCKUP_RULE_ID;
            var stockupRuleEntity = rule.GetStockupRule(stockupRuleId);
            var stockTrack = outboundFunction.GetTrackFields(
                outboundFunction.GetStockupRuleDetail(stockupRuleEntity?.STOCKUP_RULE_ID, rule)).ToList();
            // When the rule yields no track fields, stock is grouped by owner, SKU and location.
            if (stockTrack == null || !stockTrack.Any())
            {
                stockTrack = new List<string>()
                {
                    "OWNER_ID",
                    "SKU_ID",
                    "LOC"
                };
            }

            // Flattens the grouped result into inventory/quantity pairs.
            var kvInvs =
                outboundFunction.StockVinventoryNew(vinventories, stockups, stockTrack.ToArray(), true)
                    .SelectMany(n => n.Value);
            var useverInvkvs = new List<vinventory>();
            foreach (var kvInv in kvInvs)
            {
                // Only pairs with a positive quantity are kept, and AVAILABLE_QTY is overwritten
                // with that quantity. For example, a row holding 10 with a pair value of 4 is
                // offered as 4.
                if (kvInv.Value > 0)
                {
                    kvInv.Key.AVAILABLE_QTY = kvInv.Value;
                    useverInvkvs.Add(kvInv.Key);
                }
            }

            var allocationProcessor = _unity.Resolve<AllocationProcessor>();
            //生成分配明细
            var shippingPickDetailQueryDtos = GeneratePickDetails(receivingProcess.Data, details.Where(n =>
                n.SKU_ID != receivingDZeroOutWarehouseParam.palletSkuId).ToList(), settingDeciamlValue);
            shippingPickDetailQueryDtos.AddRange(allocationProcessor.GenerateShippingPickDetails(details.Where(n =>
                    n.SKU_ID == receivingDZeroOutWarehouseParam.palletSkuId).ToList(),
                useverInvkvs, palletSkuDetail.ORDER_QTY.Value, false));
            //更新明细单批次属性
            var lotAttributes = new List<lot_attribute>();
            // Lot attributes for the received stock are built in memory from the history rows.
            foreach (var receipt in receivingProcess.Data)
            {
                var lotAttr = new lot_attribute();
                lotAttr.Extend(receipt);
                lotAttributes.Add(lotAttr);
            }

            // Lots named by non-pallet pick details are loaded from the database and added to the
            // in-memory ones before FillLotAttr.
            var lots = shippingPickDetailQueryDtos.Where(n => n.SKU_ID != receivingDZeroOutWarehouseParam.palletSkuId)
                .Select(n => n.LOT).Distinct().ToArray();
            lotAttributes.AddRange(_repo
                .GetByQuery<lot_attribute>(n => lots.Contains(n.LOT),
                    true, true));
            data.FillLotAttr(lotAttributes);
            ManualAllocatedAndPicked(orderId, data, shippingPickDetailQueryDtos, true);

            #endregion

            // Autocommit is restored, and then this Commit writes the receiving, the order and the
            // picks together.
            shippingOrderService.SetIsAutoCommit(true);
            shippingOrderService.Commit(); //开启提交


            //执行触发器
            TaskContextExtensions.RunAsync(new TaskContextWithWh(_unity), SynTaskProcessAsync);

            return new ReceivingResult()
            {
                ReceiptID = receivingDZeroOutWarehouseParam.receiptId,
                TotalReceivedQty = qty,
                Status = receivingGenerateDataProcess.Order.RECEIPT_STATUS_SC.ToString(),
                ReceiptDetailHistoryIds = receivingProcess.Data.Select(n => n.GUID).ToList()
            };
        }
        /// <summary>
        /// Builds the pallet-SKU order line. The quantity is the ceiling of qty divided by the
        /// PACK_QTY of the received SKU's level-"4" pack detail, so 250 with PACK_QTY 100 gives 2.5
        /// and then 3. It stays 1 when there is no level-4 detail or PACK_QTY is not positive.
        /// </summary>
        private ShippingOrderDetailEditDTO BuildPalletSkuDetail(string ownerId, string skuId,string palletskuId, decimal qty)
        {
            var sode = new ShippingOrderDetailEditDTO();
            var skuinfo = _repo.GetByQuery<sku>(s => s.OWNER_ID == ownerId && s.SKU_ID == skuId).FirstOrDefault();
            var pd = _repo.GetByQuery<pack_detail>(q => q.PACK_ID == skuinfo.PACK_ID).Where(s => s.PACK_LEVEL == "4").FirstOrDefault();
            decimal plletQty = 1;
            if (pd != null&&pd.PACK_QTY>0)
            {
                plletQty = Math.Ceiling(CommonMethod.GetDecValue(qty / pd.PACK_QTY));
            }
            sode.SKU_ID = palletskuId;
            sode.OWNER_ID = ownerId;
            sode.PACK_ID = skuinfo.PACK_ID;
            sode.ORIGINAL_QTY = plletQty;
            sode.ORDER_QTY = plletQty;
            return sode;
        }
        /// <summary>
        /// Rejects a missing order and any order already Allocated, Picked, Shipped, Closed or
        /// Cancelled. When a trade partner is given, it also rejects a customer whose
        /// OUTBOUND_CELUE contains "20".
        /// </summary>
        private void CheckOrder(shipping_order order, shipping_trade_partner tradePartner, string exterOrderId)
        {
            if (order == null)
            {
                throw new BusinessException("订单" + exterOrderId + "不存在");
            }

            if (new[] { OrderStatus.Allocated, OrderStatus.Picked, OrderStatus.Shipped, OrderStatus.Closed, OrderStatus.Cancelled }
                .Contains(order.ORDER_STATUS_SC))
            {
                throw new BusinessException("订单" + exterOrderId + "状态不符合");
            }

            if (tradePartner != null)
            {
                var customer = _repo.GetByID<customer>(tradePartner.CUSTOMER_ID);
                if (customer != null && !string.IsNullOrEmpty(customer.OUTBOUND_CELUE) &&
                    customer.OUTBOUND_CELUE.Contains("20"))
                {
                    throw new BusinessException("出库订单" + tradePartner.SHIPPING_ORDER_ID + ",【" + customer.CUSTOMER_ID +
                                                "】客户出库策略设置不允许自动分配");
                }
            }
        }
        /// <summary>
        /// Requires exactly one detail: an empty or null list throws the localized
        /// WebApi2ndService_000013 message, and more than one throws a duplicate-detail message.
        /// </summary>
        private void CheckDetails(List<shipping_order_detail> details, string exterOrderId, string skuId)
        {
            if (details == null || !details.Any())
            {
                throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("WebApi2ndService_000013"), exterOrderId, skuId));
            }

            if (details.Count > 1)
            {
                throw new BusinessException("D+0 订单：" + exterOrderId + "，货品：" + skuId + "获取到多条明细");
            }
        }

        /// <summary>
        /// Runs the task triggers for the order changes just committed (the order_change_history rows
        /// the unit of work wrote for the new order): the WES order-change run, called as
        /// OrderChangeHistoryModify does, on the background work context.
        /// </summary>
        private void SynTaskProcessAsync(IWmsWorkContext context)
        {
            // The client is built from the background context's SSID and warehouse GID, not from
            // request data.
            var client = new SCM.WMS7.Proxy.ThirdParty.WMSApisServiceClient(context.Identity.Ssid, CommonMethod.GetWhGid(context));
            client.OrderChangeRetry();
        }
    }
}
