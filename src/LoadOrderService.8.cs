/*
 * Ships a load order by posting its picks as outbound stock movements, then moving each affected
 * shipping order, wave, load detail, load order and container to shipped. The load is checked
 * first, and its detail rows are matched to the pick rows of the same shipping orders. All order
 * data is read in batches, and picks are then walked by owner, shipping order and order line. Each
 * line is fed through one shared ShippingProcessor, which needs SetProcessData,
 * SetProcessRelatedData and SetPickDetails before Exceute. Quantities from each line collect per
 * order for a second pass that updates the orders, with commits between the stages.
 */
using Autofac;
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Outabound;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Entity;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.Common.Reposity;
using SCM.WMS7.Service.Common.Repository;
using SCM.WMS7.Service.Outbound.PickingAllot;
using SCM.WMS7.Service.Outbound.PickingMigrate.Dto;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SCM.Contract.Inbound;
using SCM.Contract.Mobile;
using SCM.WMS6.Service.Common;
using SCM.WMS7.Service.Common.Processor.Serial.Dto;

namespace SCM.WMS7.Service
{
    public partial class LoadOrderService : BaseService, ILoadOrderService, IUdfEntity
    {
        /// <summary>
        /// 装车单发货
        /// </summary>
        private Action Shiped(string loadid, string userssid, ShippingProcessor processor, SCM.WMS7.Service.Outbound.OutboundCommonMethod outcommonmethod, SCM.WMS7.Service.Common.Processor.Serial.ShippingSerialService serialService, NextNumGenService nextNumberGenService, List<SCM.WMS7.Model.Models.load_order> loadOrders, List<SCM.WMS7.Model.Models.load_order_detail> loadOrderDetails, List<SCM.WMS7.Model.Models.shipping_pick_detail> picks, List<IValidation> customzedValidations = null, bool IsUpdateLoadOrderStatus = true)
        {
            List<SCM.WMS7.Model.Models.shipping_order> orders = null;
            var unitofWrok = _unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            var whCofigService = _unity.Resolve<SCM.RoleManage.DTO.WHConfigQueryDTO>();
            var serialSrv = _unity.Resolve<SerialServiceNew>();
            var owners = _unity.Resolve<CacheOwnerInfo>();

            int orderShipStatus = OrderStatus.Shipped;
            string shipStatus = LoadOrderStatus.Shipped.ToString();

            // The shared processor is set up once here, and every order line below reuses these
            // parameters and options.
            processor.SetPara(null, true, true, true);
            processor.SetOptions(new ShippingOrderOptions { IsNotReloadDetail = true, IsAsnycMessage = true, IsUpdateOrderNotBySql = true });

            // The load is looked up only in the list passed in, not read from storage, so a load
            // missing from that list fails with Outbound_000006.
            var loadOrder = loadOrders.FirstOrDefault(n => n.LOAD_ID == loadid);

            // The field is assigned before the null check, so it can be left holding null when the
            // exception below is thrown.
            _loadOrder = loadOrder;

            if (loadOrder == null)
            {
                throw new BusinessException(C.R("Outbound_000006"));
            }

            // Only a load in Load or PartShipped status can ship, and any other status throws with
            // the load id in front of the message.
            if (loadOrder.LOAD_STATUS != LoadOrderStatus.Load.ToString()
                && loadOrder.LOAD_STATUS != LoadOrderStatus.PartShipped.ToString())
            {
                throw new BusinessException(string.Format("{0}," + C.R("Outbound_000072"), loadOrder.LOAD_ID));
            }

            CheckTransfer(loadOrder);

            // Caller-supplied validations each receive the load order before any shipping data is
            // read.
            if (customzedValidations != null)
            {
                foreach (var item in customzedValidations)
                {
                    item.Valid(loadOrder);
                }
            }

            var detailPicks = loadOrderDetails.Where(n =>
            {
                return n.LOAD_ID == loadid;
            }).ToList();

            // A load with no detail rows posts nothing and returns null, not the empty action
            // returned at the end.
            if (detailPicks.Count > 0)
            {

                // Maps each pick id to the sum of the quantity loaded (LOAD_QTY) across its load detail rows, so
                // two detail rows for the same pick with 3 and 2 become one entry of 5. Detail
                // rows without a pick id are left out.
                var orderPickDict = detailPicks
                                                .Where(n => !string.IsNullOrWhiteSpace(n.PICK_ID))
                                                .GroupBy(n => n.PICK_ID)
                                                .ToDictionary(g => g.Key, g => g.Sum(n => n.LOAD_QTY ?? 0));

                var detailPickIds = orderPickDict.Keys.ToList();

                // Picks are matched by shipping order id, not by pick id, so every pick of an
                // order on the load is included.
                var loadDetailPicks = picks.Where(n => detailPicks.Select(n => n.SHIPPING_ORDER_ID).Contains(n.SHIPPING_ORDER_ID));

                // The distinct pick ids on the load must equal the count of picks for its orders.
                // For example, if details cover picks P1 and P2 but the order has three picks, 2
                // != 3 throws Outbound_000073.
                if (detailPickIds.Count != loadDetailPicks.Count())
                {
                    throw new BusinessException(C.R("Outbound_000073"));
                }

                // One inventory transaction number is reserved per distinct pick id in a single
                // call, and idX hands them out in order as lines are posted.
                var ids = nextNumberGenService.GenNextNumStr(NextNumGenService.INV_TRANS, detailPickIds.Count, null, whCofigService);
                var idX = 0;
                // Sums the processor's TotalPickedQty per shipping order, and only orders that get
                // an entry are updated after the first commit.
                var orderPickQty = new Dictionary<string, decimal>();

                var pickGroupByOwner = loadDetailPicks.GroupBy(n => n.OWNER_ID);
                var ownerIdsx = pickGroupByOwner.Select(n => n.Key).ToArray();
                // Owners are added to the cache before GetOwners reads them back.
                owners.AddOwners(ownerIdsx, false);

                var ownerss = owners.GetOwners(ownerIdsx);
                var validationOtRuleIds = ownerss.Select(n => n.VALIDATION_OT_RULE_ID).Distinct().ToArray();

                // Rule details for all involved owners are read in one query and filtered per
                // owner in the loop.
                var vas = this._repo.GetByQuery<validation_ot_rule_detail>(n => validationOtRuleIds.Contains(n.VALIDATION_OT_RULE_ID));

                var shippingOrderIds = loadDetailPicks.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToArray();
                // Orders, details, process records, UDFs, trade partners and transport rows are
                // each read once for all orders, then matched by order id in memory.
                orders = this._repo.GetByQuery<shipping_order>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID));
                var orderDetails = this._repo.GetByQuery<shipping_order_detail>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID));
                var orderProcess = this._repo.GetByQuery<shipping_process>(n => shippingOrderIds.Contains(n.ORDER_ID));
                var orderAllProcess = this._repo.GetByQuery<shipping_process_list>(n => shippingOrderIds.Contains(n.ORDER_ID));
                var shippingUdfs = this._repo.GetByQuery<shipping_udf>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID));
                var tps = this._repo.GetByQuery<shipping_trade_partner>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID));
                var trans = this._repo.GetByQuery<shipping_transport>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID));

                var containerIds = this._repo.GetByQuery<shipping_container_detail>(n => detailPickIds.Contains(n.PICK_ID)).Select(n => n.CONTAINER_HEADER_ID).Distinct();

                //分配容器状态为创建完成时,使用拆分容器
                var shippingSerialNews = _repo.GetQueryableByQuery<shipping_serial_detail_history>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID)
                                                                                            && n.SHIPPING_SERIAL_STATUS == ShippingOrderSerialStatus.New).ToList(); //使用先扣

                // Serial rows are thinned only when the picks sit in shipping containers and new
                // serial rows exist. If any such row has a Created container status, only rows
                // whose LOT1 passes IsPresence are kept.
                if (containerIds.Any() && shippingSerialNews.Any())
                {

                    if (shippingSerialNews.Any(c => c.CONTAINER_STATUS == ShippingContainerStatus.Created.ToString()))
                    {
                        shippingSerialNews = shippingSerialNews.Where(n => CommonMethod.IsPresence(n.LOT1)).ToList();
                    }
                }

                var lotIdsx = loadDetailPicks.Select(n => n.LOT).Distinct().ToArray();
                // Lot attributes for every lot on the load are read once and filtered per line by
                // the first pick's lot.
                var lotAttrx = this._repo.GetByQuery<lot_attribute>(n => lotIdsx.Contains(n.LOT), true, true);

                foreach (var detailPickOwner in pickGroupByOwner)
                {
                    var owner = ownerss.FirstOrDefault(n => n.OWNER_ID == detailPickOwner.Key);

                    var validations = vas.Where(n => n.VALIDATION_OT_RULE_ID == owner.VALIDATION_OT_RULE_ID).ToList();

                    // The outer group already shares one OWNER_ID, so this yields one group that
                    // caches that owner's SKUs and SKU rules.
                    foreach (var item in detailPickOwner.GroupBy(n => n.OWNER_ID))
                    {
                        owners.AddSkus(item.Key, item.Select(n => n.SKU_ID).Distinct().ToArray());
                        owners.AddSkuRules(item.Key, item.Select(n => n.SKU_ID).Distinct().ToArray());
                    }

                    // Orders are taken in id order, so transaction numbers are handed out to lines
                    // in a fixed sequence.
                    foreach (var orderDetailPick in detailPickOwner.OrderBy(n => n.SHIPPING_ORDER_ID).GroupBy(n => n.SHIPPING_ORDER_ID))
                    {
                        var orderId = orderDetailPick.Key;
                        var shippingOrder = orders.FirstOrDefault(n => n.SHIPPING_ORDER_ID == orderId);

                        //发货单数量拆行，发货单单行出库时，导致序列号分配错误
                        var Order_300 = CacheSysSetting.GetSettingValue(_unity, "SYS-10128", shippingOrder.OWNER_ID, false);
                        // The serial count check runs unless setting SYS-10128 for the owner, a
                        // comma-separated list, contains the order's ORDER_TYPE_SC.
                        if (string.IsNullOrEmpty(Order_300) || !Order_300.Split(',').Contains(shippingOrder.ORDER_TYPE_SC))
                        {
                            // SKU rules are looked up under SKU_OWNER_ID when it is set, otherwise
                            // under OWNER_ID. Only serial-managed SKUs are kept.
                            var skuRules = owners.GetSkuRules((string.IsNullOrWhiteSpace(shippingOrder.SKU_OWNER_ID) ? shippingOrder.OWNER_ID : shippingOrder.SKU_OWNER_ID), orderDetailPick.Select(n => n.SKU_ID).Distinct().ToArray())
                                                              .Where(n => n.IS_SERIAL == "Y").ToList();

                            if (skuRules!.Any())
                            {
                                var skuIds = skuRules.Select(n => n.SKU_ID).ToList();
                                // Serial quantity per SKU counts each row's PACK_QTY, or 1 when it
                                // is zero. Rows with PACK_QTY 0, 0 and 5 give 1+1+5 = 7.
                                var serialDetails = shippingSerialNews.Where(n => n.OWNER_ID == shippingOrder.OWNER_ID
                                                                             && skuIds.Contains(n.SKU_ID))
                                                         .GroupBy(n => n.SKU_ID)
                                                         .ToDictionary(g => g.Key, g => g.Sum(n => CommonMethod.GetDecValue(n.PACK_QTY) == 0 ? 1 : n.PACK_QTY.Value));

                                var skuPicks = orderDetailPick
                                                   .Where(n => n.OWNER_ID == shippingOrder.OWNER_ID
                                                            && skuIds.Contains(n.SKU_ID)).GroupBy(n => n.SKU_ID)
                                                   .ToDictionary(g => g.Key, g => g.Sum(n => n.PICKED_QTY ?? 0));

                                // Every serial-managed SKU picked needs serial rows whose total
                                // equals the picked quantity. Picked 7 against serial 7 passes,
                                // picked 6 against serial 7 throws, and no serial rows at all
                                // throws.
                                foreach (var item in skuPicks)
                                {
                                    if (serialDetails.ContainsKey(item.Key))
                                    {
                                        if (serialDetails[item.Key] != item.Value)
                                        {
                                            throw new BusinessException(C.R("SHIPPING_ORDER_ID") + ":" + orderId + "," + C.R("SKU_ID") + ":" + item.Key + "," + C.R("序列号发货,序列号数量必须与拣货数量相等"));
                                        }
                                    }


                                    if (!serialDetails.ContainsKey(item.Key))
                                    {
                                        throw new BusinessException(C.R("SHIPPING_ORDER_ID") + ":" + orderId + "," + C.R("SKU_ID") + ":" + item.Key + "," + C.R("序列号发货,未查找到发货序列号信息"));

                                    }
                                }

                            }
                        }

                        // Each order line is posted on its own, using the processor state set
                        // below.
                        foreach (var orderLinePicks in orderDetailPick.GroupBy(n => new { n.SHIPPING_ORDER_ID, n.ORDER_LINE_ID }))
                        {
                            // Picks that may not ship (see IsPickAllowed) are dropped; if none of a
                            // line's picks remain, the line is not posted and uses no transaction
                            // numbers.
                            var orderPicks = orderLinePicks.Where(n => this.IsPickAllowed(n, shippingOrder)).ToList();

                            if (orderPicks.Any())
                            {
                                var firstPick = orderPicks.First();

                                var detailLotIds = orderPicks.Select(n => n.LOT).Distinct().ToArray();

                                // The order detail is found from the first remaining pick's line
                                // id.
                                var orderDetail = orderDetails.FirstOrDefault(n => n.SHIPPING_ORDER_ID == orderId
                                                                                && n.LINE_ID == firstPick.ORDER_LINE_ID);

                                // With five numbers, a line with two picks takes ids 0-1 (idX
                                // 0→2), and a following line with three picks takes ids 2-4 (idX
                                // 2→5).
                                var invTransIds = ids.Skip(idX).Take(orderPicks.Count()).ToList();
                                idX += orderPicks.Count();

                                processor.SetProcessData(orderDetail, true, false, shippingOrder);
                                // SKU, SKU rule and lot attributes come from the first pick only,
                                // while UDF, trade partner and transport rows are the first found
                                // for the order.
                                processor.SetProcessRelatedData(shippingUdfs.FirstOrDefault(n => n.SHIPPING_ORDER_ID == orderId),
                                                                tps.FirstOrDefault(n => n.SHIPPING_ORDER_ID == orderId),
                                                                trans.FirstOrDefault(n => n.SHIPPING_ORDER_ID == orderId),
                                                                null,
                                                                owner,
                                                                owners.GetSku(string.IsNullOrWhiteSpace(firstPick.SKU_OWNER_ID) ? firstPick.OWNER_ID : firstPick.SKU_OWNER_ID, firstPick.SKU_ID, false),
                                                                owners.GetSkuRule(string.IsNullOrWhiteSpace(firstPick.SKU_OWNER_ID) ? firstPick.OWNER_ID : firstPick.SKU_OWNER_ID, firstPick.SKU_ID),
                                                                lotAttrx.Where(n => n.LOT == firstPick.LOT).ToList(),
                                                                validations,
                                                                null,
                                                                null,
                                                                null,
                                                                invTransIds);

                                // Each pick is paired with the total LOAD_QTY for its pick id, so
                                // its PICK_ID must be a key of orderPickDict or the indexer
                                // throws.
                                Dictionary<shipping_pick_detail, decimal> pickDetailDict = new Dictionary<shipping_pick_detail, decimal>();
                                foreach (var pick in orderPicks)
                                {
                                    pickDetailDict.Add(pick, orderPickDict[pick.PICK_ID]);
                                }

                                processor.SetPickDetails(pickDetailDict);
                                // Execution runs only after pick details are set, and
                                // TotalPickedQty is read from the processor right after.
                                processor.Exceute(orderPicks);

                                if (orderPickQty.ContainsKey(orderDetail.SHIPPING_ORDER_ID) == false)
                                {
                                    orderPickQty.Add(orderDetail.SHIPPING_ORDER_ID, 0);
                                }
                                orderPickQty[orderDetail.SHIPPING_ORDER_ID] += processor.TotalPickedQty ?? 0;

                                var skuRule = owners.GetSkuRule((string.IsNullOrWhiteSpace(firstPick.SKU_OWNER_ID) ? firstPick.OWNER_ID : firstPick.SKU_OWNER_ID), firstPick.SKU_ID);
                                // Serial rows are saved only for serial-managed SKUs that have new
                                // serial rows on this order, line and these lots. They are paired
                                // with the processor's histories filtered the same way.
                                if ("Y" == skuRule?.IS_SERIAL)
                                {
                                    var serialDetailList = shippingSerialNews.Where(n => n.SHIPPING_ORDER_ID == orderDetail.SHIPPING_ORDER_ID
                                                                                     && n.ORDER_LINE_ID == orderDetail.LINE_ID
                                                                                     && detailLotIds.Contains(n.LOT)).ToList();

                                    if (serialDetailList.Any())
                                    {
                                        serialService.SetProcessData(firstPick.SHIPPING_ORDER_ID, firstPick.OWNER_ID, firstPick.SKU_ID, false, false);

                                        serialService.SaveShippingSerialDetail(
                                                                                processor.Histoies.Where(n => n.SHIPPING_ORDER_ID == orderDetail.SHIPPING_ORDER_ID
                                                                                                           && n.ORDER_LINE_ID == orderDetail.LINE_ID
                                                                                                           && detailLotIds.Contains(n.LOT)).ToList(),
                                                                                serialDetailList);
                                    }

                                }
                            }
                        }
                    }
                }

                // The whole order is saved once after all lines are posted and before the first
                // commit.
                processor.SaveWholeOrder(false);

                _unitofWork.Commit();

                // This second pass covers only orders with posted lines, and each is given its
                // summed picked quantity, all its details and its process records before
                // UpdateOrder.
                foreach (var item in orders)
                {
                    var orderId = item.SHIPPING_ORDER_ID;
                    if (orderPickQty.ContainsKey(orderId))
                    {
                        processor.SetOrder(item, orderPickQty[orderId]);

                        processor.SetProcessRelatedData(null, null, null, null, null, null, null, null, null, orderDetails.Where(n => n.SHIPPING_ORDER_ID == orderId).ToList(),
                                                        orderProcess.FirstOrDefault(n => n.ORDER_ID == orderId),
                                                        orderAllProcess.Where(n => n.ORDER_ID == orderId).ToList(),
                                                        null);

                        processor.UpdateOrder(false);
                        _outboundFunction.SaveShippingMessage(_unity, item.SHIPPING_ORDER_ID);
                    }
                }

                // The resolved wrapper is flushed into the unit of work first, and then
                // _unitofWork commits.
                unitofWrok.OnlyCommitToUnitOfWork();

                _unitofWork.Commit();

                // Orders carrying a wave flag other than WAVE_FLAG_0 are grouped by flag. Each
                // wave is updated once through the first order id of its group.
                foreach (var item in orders.Where(n => n.WAVE_FLAG != AppConst.WAVE_FLAG_0).GroupBy(n => n.WAVE_FLAG))
                {
                    outcommonmethod.UpdateWaveStatus(item.First().SHIPPING_ORDER_ID, "", null, _unity, true);
                }

                _unitofWork.Commit();

                // EF Core automatic change detection is turned back on if it is off, before the
                // status updates that follow.
                if (!((Microsoft.EntityFrameworkCore.DbContext)_unitofWork.DataContext).ChangeTracker.AutoDetectChangesEnabled)
                {
                    ((Microsoft.EntityFrameworkCore.DbContext)_unitofWork.DataContext).ChangeTracker.AutoDetectChangesEnabled = true;
                }

                // Load detail rows always move to Shipped, but the load order header moves only
                // when IsUpdateLoadOrderStatus is true.
                UpdateLoadOrderDetailStatus(detailPicks, LoadOrderStatus.Shipped);

                if (IsUpdateLoadOrderStatus)
                {
                    UpdateLoadOrderStatus(loadOrder, LoadOrderStatus.Shipped);
                }

                // Only for load mode "10" are the load's detail containers marked Shipped.
                if (loadOrder.LOAD_MODE == "10")
                {
                    var loadContainerIds = detailPicks.Select(n => n.CONTAINER_HEADER_ID).Distinct().ToList();

                    if (loadContainerIds != null && loadContainerIds.Count > 0)
                    {
                        UpdateShippingContainerStatus(loadContainerIds, ShippingContainerStatus.Shipped);
                    }
                }

                _unitofWork.Commit();

                // This empty action is returned whenever detail rows were processed, so callers
                // can tell it apart from the null returned for a load with no details.
                return () =>
                {

                };
            }
            return null;
        }

        /// <summary>
        /// A pick may ship with its order while it still holds picked quantity and neither it nor
        /// the order is shipped in full, closed or cancelled (statuses below Shipped).
        /// </summary>
        private bool IsPickAllowed(shipping_pick_detail pick, shipping_order order)
        {
            // A null PICKED_QTY makes the lifted comparison false, so such a pick is not allowed.
            return pick.PICKED_QTY > 0 && pick.ORDER_STATUS_SC < OrderStatus.Shipped && order.ORDER_STATUS_SC < OrderStatus.Shipped;
        }
    }
}
