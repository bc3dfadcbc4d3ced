/*
 * Holds shipping and receiving operations for a partial service class. UpdateShippingTransportMode
 * and PickByLpn both first register the shipping order id in a CacheShippingOrderRelatedData; its
 * getters are read only after that call. Both take a distributed lock through
 * QuantumLockManagerProxy under the "Pick" name and the order id, and save through
 * unitofWork.Commit. Receiving passes a filter, lot data and match strategies to an
 * IReceivingProcessor while holding a "Receiving" lock on the receipt and SKU. The private Check
 * methods throw BusinessException to stop an operation before any data is written.
 */
using System;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.CustomsDeclaration.SolnoRen;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DistributeOnlyFilterDetail;
using SCM.WMS7.Service.Common.Processor.Inbound;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Processor.Validation.Customized.SolnoRen;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Linq;
using FunctionStatusProxyService;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common.Processor;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Log;
using AllocationProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.AllocationProcessor;
using PickProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.PickProcessor;


namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SolnoRenService : BaseService
    {
        /// <summary>
        /// 修改运输方式
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="transportModeGid"></param>
        /// <param name="transportModeId"></param>
        /// <param name="carrierId"></param>
        /// <param name="customerAddress"></param>
        public void UpdateShippingTransportMode(string shippingOrderId, string transportModeGid, string transportModeId, 
            string carrierId, string customerAddress)
        {
            // Register must run before CheckOrderExist and the Get calls below, because those read
            // the order, transport and partner records loaded for this id.
            var cacheShippingOrderRelatedData = unity.Resolve<CacheShippingOrderRelatedData>();
            cacheShippingOrderRelatedData.Register(shippingOrderId);
            CheckOrderExist(cacheShippingOrderRelatedData);
            var transport = cacheShippingOrderRelatedData.GetTransport();

            // A missing transport row and a missing partner row raise the same localized message,
            // built with the order id.
            if (transport == null)
            {
                throw new BusinessException(C.R(string.Format(C.R("ShippingWaveStockupModeStrategy_Store_000001"),
                    C.R("SHIPPING_ORDER_ID"), shippingOrderId)));
            }

            var partner = cacheShippingOrderRelatedData.GetParter();

            if (partner == null)
            {
                throw new BusinessException(C.R(string.Format(C.R("ShippingWaveStockupModeStrategy_Store_000001"),
                    C.R("SHIPPING_ORDER_ID"), shippingOrderId)));
            }

            // The carrier is looked up by id alone; its master fields are copied onto the partner
            // further down.
            var carrier = repo.Get<carrier>(a => a.CARRIER_ID == carrierId);

            if (carrier == null)
            {
                throw new BusinessException(C.R($"{carrierId}承运商不存在"));
            }

            var container = unity.Resolve<IShippingContainerService>();
            // Only the first shipping container detail for this order is used to find a load
            // order; if the order has no container detail, the load order check is skipped.
            var dto = container.SearchDetail(CommonMethod.BuildSearchParameters(1,
                new ConditionItem { Field = "SHIPPING_ORDER_ID", Value = shippingOrderId })).FirstOrDefault();
            List<string> orderIds;

            if (dto != null)
            {
                // Despite its name, this variable holds the container's LOAD_ID, or null when
                // GetContainer2 returns nothing; that null then goes into the load order search.
                var shippingContainerId = container.GetContainer2(dto.SHIPPING_CONTAINER_ID)?.LOAD_ID;
                var loadOrder = unity.Resolve<ILoadOrderService>().SearchLoadOrder(CommonMethod.BuildSearchParameters(1,
                    new ConditionItem { Field = "LOAD_ID", Value = shippingContainerId }), "").FirstOrDefault();

                // Throws unless the load order was created for this order (LOAD_UDF4) and holds no
                // other order, so a change here cannot split one load across differing transport
                // data.
                CheckLoadOrderHasMultiOrder(cacheShippingOrderRelatedData, loadOrder);
            }

            var order = cacheShippingOrderRelatedData.GetOrder();

            // Despite its name, orderIds holds the distinct SKU ids on the order's details; each
            // one becomes a lock key below.
            orderIds = repo.GetQueryableByQuery<shipping_order_detail>(n => n.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID)
                .Select(n => n.SKU_ID).Distinct().ToList();

            // Uses the same "Pick" lock name and order id as PickByLpn.
            using (var proxy = QuantumLockManagerProxy.GetQuantumLockManager("Pick", order.SHIPPING_ORDER_ID))
            {
                try
                {
                    //2020固定加锁顺序 1.SKU 2.SO
                    orderIds.ForEach(item =>
                    {
                        // Init is called again for each SKU and followed by Lock, so one lock is
                        // taken per distinct SKU, in list order, before any field changes.
                        proxy.Init(order.SHIPPING_ORDER_ID, skuId: item);
                        proxy.SetWhId(CommonMethod.GetWhGid(unity));
                        proxy.Lock();
                    });

                    // The transport mode fields are written only after every SKU lock is held.
                    transport.TRANSPORT_MODE_GID = transportModeGid;
                    transport.TRANSPORT_MODE_ID = transportModeId;
                    repo.Update(transport);

                    // The partner's carrier fields are overwritten from the carrier master;
                    // contact, fax, phone and email come from its first ("1") set.
                    // CUSTOMER_ADDRESS is set from the caller's argument.
                    partner.CARRIER_ID = carrier.CARRIER_ID;
                    partner.CARRIER_NAME = carrier.CARRIER_NAME;
                    partner.CARRIER_COUNTRY = carrier.CARRIER_COUNTRY;
                    partner.CARRIER_CITY = carrier.CARRIER_CITY;
                    partner.CARRIER_ADDRESS = carrier.CARRIER_ADDRESS;
                    partner.CARRIER_ZIP = carrier.CARRIER_ZIP;
                    partner.CARRIER_CONTACT = carrier.CARRIER_CONTACT1;
                    partner.CARRIER_FAX = carrier.CARRIER_FAX1;
                    partner.CARRIER_PHONE = carrier.CARRIER_PHONE1;
                    partner.CARRIER_EMAIL = carrier.CARRIER_EMAIL1;
                    partner.CUSTOMER_ADDRESS = customerAddress;
                    // This one commit saves the transport update and the partner field changes.
                    unitofWork.Commit(true);
                }
                finally
                {
                }
            }
        }

        /// <summary>
        /// When orderIds is null, the container's orders are loaded. The check then requires that
        /// every order in the container has one and the same customer name, address, carrier and
        /// transport mode.
        /// </summary>
        private void CheckShippingContainerHasMultiOrder(string shippingContainerId, List<string> orderIds)
        {
            var shippingContainer = unity.Resolve<IShippingContainerService>();

            if (orderIds == null)
            {
                orderIds = shippingContainer.GetShippingOrderIds(shippingContainerId);
            }

            // An empty list means the container has no detail yet, which is reported as its own
            // error.
            if (orderIds.Count == 0)
            {
                throw new BusinessException(C.R($"{C.R("SHIPPING_CONTAINER_ID")}[{shippingContainerId}]还未添加明细"));
            }

            var shippings = from n in repo.GetQueryableByQuery<v_shipping_list>(n => orderIds.Contains(n.SHIPPING_ORDER_ID))
                            select new
                            {
                                n.SHIPPING_ORDER_ID,
                                n.CUSTOMER_NAME,
                                n.CUSTOMER_ADDRESS,
                                n.CARRIER_ID,
                                n.TRANSPORT_MODE_ID
                            };

            // The Distinct checks below run in memory on this list, so a null value counts as a
            // separate value. For example, one order with a null address and one with an address
            // give a count of 2 and throw.
            var shippingLists = shippings.ToList();

            // Example: two orders for the same customer and address but with carriers A and B pass
            // the first two checks and fail the carrier check.
            if (shippingLists.Select(n => n.CUSTOMER_NAME).Distinct().ToList().Count > 1)
            {
                throw new BusinessException(C.R($"{C.R("SHIPPING_CONTAINER_ID")}[{shippingContainerId}]中的订单存在多个{C.R("CUSTOMER_NAME")}"));
            }

            if (shippingLists.Select(n => n.CUSTOMER_ADDRESS).Distinct().ToList().Count > 1)
            {
                throw new BusinessException(C.R($"{C.R("SHIPPING_CONTAINER_ID")}[{shippingContainerId}]中的订单存在多个{C.R("CUSTOMER_ADDRESS")}"));
            }

            if (shippingLists.Select(n => n.CARRIER_ID).Distinct().ToList().Count > 1)
            {
                throw new BusinessException(C.R($"{C.R("SHIPPING_CONTAINER_ID")}[{shippingContainerId}]中的订单存在多个{C.R("CARRIER_ID")}"));
            }

            if (shippingLists.Select(n => n.TRANSPORT_MODE_ID).Distinct().ToList().Count > 1)
            {
                throw new BusinessException(C.R($"{C.R("SHIPPING_CONTAINER_ID")}[{shippingContainerId}]中的订单存在多个{C.R("TRANSPORT_MODE_ID")}"));
            }
        }

        /// <summary>
        /// Does nothing when loadOrder is null. Otherwise the load must belong to the current
        /// order, and its containers together must hold at most one distinct order.
        /// </summary>
        private void CheckLoadOrderHasMultiOrder(
           CacheShippingOrderRelatedData shippingReatedData,
           LoadOrderQueryDTO loadOrder)
        {
            if (loadOrder != null)
            {
                // LOAD_UDF4 is compared with the current order id; a load made for another order
                // is rejected before any container is read.
                if (loadOrder.LOAD_UDF4 != shippingReatedData.GetOrder().SHIPPING_ORDER_ID)
                {
                    throw new BusinessException(C.R("同一装车订单下出库订单的运输方式、承运商、送货地址需一致！"));
                }

                var containerList = repo.GetQueryableByQuery<shipping_container>(a => a.LOAD_ID == loadOrder.LOAD_ID).Select(n => n.SHIPPING_CONTAINER_ID).ToList();

                // A load with no containers passes; with containers, the distinct order ids in
                // their details must not exceed one.
                if (containerList.Count > 0)
                {
                    var orderIdsInContainer = repo.GetQueryableByQuery<shipping_container_detail>(a => containerList.Contains(a.SHIPPING_CONTAINER_ID))
                        .Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();

                    if (orderIdsInContainer.Count > 1)
                    {
                        throw new BusinessException(C.R("同一装车订单下出库订单的运输方式、承运商、送货地址需一致！"));
                    }
                }
            }
        }

        /// <summary>
        /// 收货上架
        /// </summary>
        /// <param name="ReceivingDto"></param>
        /// <param name="skuLot"></param>
        /// <param name="receivingSku"></param>
        /// <param name="qty"></param>
        public bool Receiving(ReceiptReceivingDTO ReceivingDto, LotAttributeDTO skuLot, ReceivingSkuDTO receivingSku, decimal qty)
        {
            // The lot is checked before the location, receipt or any lock is read.
            CheckSkuLot(skuLot);


            // The target location must exist; its LOC value, not the raw input, is passed to the
            // processor.
            var locInfo = repo.Get<location>(q => q.LOC == ReceivingDto.ToLocId);
            if (locInfo == null)
            {
                throw new BusinessException("货位:" + ReceivingDto.ToLocId + "在当前系统不存在!");
            }

            var toLocId = locInfo.LOC;

            var srv = unity.Resolve<IReceivingProcessor>();


            // Two match strategies are used. The lot match ignores VENDOR_ID and allows other
            // lots, and neither strategy is limited to one match.
            var filterDetailManager = new DistributeOnlyFilterDetailManager(new List<IDistributeOnlyFilterDetail>() {
               new  SkuLotMatchFilterDetail(){ IsOnlyMatchOne=false,IsAllowOtherLot=true,IgnoreFields=new List<string>(){ "VENDOR_ID" } },
               new OneByOneMatchFilterDetail(){IsOnlyMatchOne=false }
            });


            var filter = new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel();

            // An empty SKU_PROPERTY defaults to "OK". A value matching a SkuProperty code id or
            // code name is replaced by the code id; an unmatched value is kept unchanged.
            if (string.IsNullOrEmpty(skuLot.SKU_PROPERTY))
            {
                skuLot.SKU_PROPERTY = "OK";
            }
            else
            {
                var item = repo.GetByQuery<lot_attribute_code>(q => q.GROUP_ID == "SkuProperty").FirstOrDefault(a => a.CODE_ID == skuLot.SKU_PROPERTY || a.CODE_NAME == skuLot.SKU_PROPERTY);

                if (item != null)
                {
                    skuLot.SKU_PROPERTY = item.CODE_ID;
                }
            }

            var receiptmodel = repo.GetByID<receipt>(ReceivingDto.ReceiptId);

            // The user's area check runs with the receipt as read, before the null test below.
            CheckUserAreaBySkuZone(receiptmodel, ReceivingDto.SkuId);

            if (receiptmodel != null)
            {
                // For TI03 receipts, the filter limits receipt lines to those whose RD_UDF6 and
                // RD_UDF10 hold two fixed status texts.
                if (receiptmodel.RECEIPT_TYPE_SC == ReceiptType.TI03.ToString())
                {
                    filter.Items.AddRange(new List<ConditionItem>()
                    {
                        new ConditionItem(){Field="RD_UDF6",Value="生产已发"},
                        new ConditionItem(){Field="RD_UDF10",Value="已到货"}
                    });
                }
            }


            // A positive LineId limits receiving to that receipt line; null or a value of zero or
            // less leaves every line eligible.
            if (ReceivingDto.LineId != null && ReceivingDto.LineId > 0)
            {
                filter.Items.Add(new ConditionItem() { Field = "LINE_ID", Value = ReceivingDto.LineId.Value });
            }
            // The lock covers this receipt and SKU pair and, as its condition name says, retries
            // once.
            using (var proxy = QuantumLockManagerProxy.GetQuantumLockManager("Receiving", ReceivingDto.ReceiptId, skuId: ReceivingDto.SkuId, condition: QuantumLockManagerProxy.LockCondition.RetryOneTimes))
            {
                try
                {
                    proxy.SetWhId(CommonMethod.GetWhGid(unity));

                    proxy.Lock();

                    // The processor's serial numbers, validation and filter are set only after the
                    // lock is taken, just before the receiving call whose result is returned.
                    srv.SerialNos = ReceivingDto.SerialList;

                    srv.Validation = unity.Resolve<ReceivedValidation>();
                    srv.Filter = filter;
                    return srv.ReceivingMultiPOAndLot(new List<string> { ReceivingDto.ReceiptId }, ReceivingDto.SkuId, skuLot, ReceivingDto.LpnId, toLocId, qty, filterDetailManager, receivingSku, true);

                }
                finally
                {
                }
            }
        }

        /// <summary>
        /// 使用LPN进行拣货
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="skuId"></param>
        /// <param name="locId"></param>
        /// <param name="lpnId"></param>
        /// <param name="pickedQty"></param>
        /// <param name="lpnNo"></param>
        /// <param name="locConvergeId"></param>
        public void PickByLpn(string shippingOrderId, string skuId, string locId, string lpnId,
            decimal pickedQty, string lpnNo, string locConvergeId)
        {
            // The quantity is validated first, so an invalid quantity fails before any lookup.
            CheckPickedQtyValid(pickedQty);

            location_converge locationConverge = null;

            // A converge location is loaded only when an id is given; otherwise it stays null and
            // is passed on as null further down.
            if (!string.IsNullOrEmpty(locConvergeId))
            {
                locationConverge = LoadLocConverge(locConvergeId, lpnNo);
            }

            var cacheOwner = unity.Resolve<CacheOwnerInfo>();
            var orderDetails = repo.GetByQuery<shipping_order_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId && n.SKU_ID == skuId);

            // Throws when the order has no detail for this SKU; the First() call below relies on
            // this.
            CheckOrderDetailExist(shippingOrderId, skuId, orderDetails);

            var allocationProcessor = unity.Resolve<AllocationProcessor>();
            var pickProcessor = unity.Resolve<PickProcessor>();
            var invAllocateSrv = unity.Resolve<InvAllocateService>();

            // The SKU is resolved through the owner of the first matching detail.
            invAllocateSrv.SetSku(cacheOwner.GetSku(orderDetails.First().OWNER_ID, skuId));

            // Only inventory at the given location and LPN is a pick candidate.
            var invList = invAllocateSrv.GetInvs(new InvKey()
            {
                LOC = locId,
                LPN_ID = lpnId
            });
            // Splits pickedQty over the order details against that inventory. An empty result is
            // reported as the SKU already being fully picked for this order.
            var allocationDetails = allocationProcessor.GenerateShippingPickDetails(orderDetails, invList, pickedQty);

            if (allocationDetails.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}[{3}]已拣货完成"),
                    C.R("SHIPPING_ORDER_ID"), shippingOrderId, C.R("SKU_ID"), skuId));
            }

            // The order-level "Pick" lock is taken first; the LPN container lock is nested inside
            // it.
            using (var proxy = QuantumLockManagerProxy.GetQuantumLockManager("Pick", shippingOrderId, condition: QuantumLockManagerProxy.LockCondition.RetryOneTimes))
            {
                try
                {
                    //2020固定加锁顺序 1.SO 2.LPN
                    proxy.SetWhId(CommonMethod.GetWhGid(unity));
                    proxy.Lock();

                    // The proxy for the LPN number is always created, but it locks only when lpnNo
                    // is not empty.
                    using (var tempProxy = QuantumLockManagerProxy.GetQuantumLockManager("ShippingContainerCreate", lpnNo, condition: QuantumLockManagerProxy.LockCondition.RetryOneTimes))
                    {
                        tempProxy.SetWhId(CommonMethod.GetWhGid(unity));

                        var cacheShippingOrderRelatedData = unity.Resolve<CacheShippingOrderRelatedData>();

                        cacheShippingOrderRelatedData.Register(shippingOrderId);

                        if (!string.IsNullOrEmpty(lpnNo))
                        {
                            tempProxy.Lock();
                            // Every generated pick detail is sent to the LPN number given by the
                            // caller.
                            allocationDetails.ForEach(f => f.TO_LPN_ID = lpnNo);
                        }

                        // Both processors share the cache registered above, skip the Pick step and
                        // use IsUsedNewUpdateOrder. The pick processor also does not reload
                        // details and handles orders whatever their status.
                        allocationProcessor.SetRelatedData(cacheShippingOrderRelatedData);
                        allocationProcessor.SkipStep = OrderOptionStep.Pick;
                        allocationProcessor.IsUsedNewUpdateOrder = true;
                        pickProcessor.SetRelatedData(cacheShippingOrderRelatedData);
                        pickProcessor.SetOptions(new ShippingOrderOptions { IsNotReloadDetail = true });
                        pickProcessor.SkipStep = OrderOptionStep.Pick;
                        pickProcessor.SetIsProcessIgnoreStatus(true);
                        pickProcessor.IsUsedNewUpdateOrder = true;

                        // Allocation, picking, packing attachment and converge occupation run in
                        // one database transaction, so a failure in any of them rolls back all of
                        // them.
                        using (var trans = this.unitofWork.DataContext.Database.BeginTransaction())
                        {
                            try
                            {
                                allocationProcessor.SetProcessData(allocationDetails);
                                allocationProcessor.Exceute(shippingOrderId);

                                // The pick processor takes the pick details made by the allocation
                                // run, so the allocation step must execute first.
                                pickProcessor.SetProcessData(allocationProcessor.PickDetails);
                                pickProcessor.Exceute(shippingOrderId);

                                // With an LPN, the picked details are attached to packing, and the
                                // order's Picked status is passed along. The converge location is
                                // then occupied for that LPN.
                                if (!string.IsNullOrEmpty(lpnNo))
                                {
                                    //拣货到装车订单中
                                    AttachedPackingAndAutoReviewed(lpnNo, shippingOrderId, pickProcessor.PickDetails,
                                        pickProcessor.Order.ORDER_STATUS_SC == OrderStatus.Picked, locConvergeId);
                                    //缓存中拣货完成的订单不存在装车订单的情况下创建装车订单
                                    OccupyLocConverge(locationConverge, cacheShippingOrderRelatedData, lpnNo);
                                }

                                // The unit of work is committed before the transaction, so its
                                // changes become durable only when trans.Commit succeeds.
                                this.unitofWork.Commit(true);
                                trans.Commit();
                            }
                            catch (Exception ex)
                            {
                                try
                                {
                                    // A rollback failure is logged only at debug level, so it does
                                    // not hide the original error.
                                    trans.Rollback();
                                }
                                catch (Exception rbEx)
                                {
                                    LogEx.LogDebug(rbEx.Message);
                                }
                                LogExExt.LogError(ex);
                                // A bare throw rethrows the original exception with its stack
                                // trace after it is logged.
                                throw;
                            }
                        }
                    }
                }
                finally
                {
                }
            }
        }

        /// <summary>
        /// An empty detail list means the order has no line for the SKU, or it was deleted.
        /// </summary>
        private void CheckOrderDetailExist(string shippingOrderId, string skuId, List<shipping_order_detail> orderDetails)
        {
            if (orderDetails.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}[{3}]不存在或已删除"),
                    C.R("SHIPPING_ORDER_ID"), shippingOrderId, C.R("SKU_ID"), skuId));
            }
        }

    }
}
