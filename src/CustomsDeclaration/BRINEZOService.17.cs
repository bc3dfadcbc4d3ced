/*
 * Supports urgent shipping in the warehouse: one query finds open shipping order lines for a
 * request date, product line, shift, SKU and lot attribute, and UrgentShipping takes a chosen
 * inventory and chosen lines through allocation, picking and shipping. UrgentShipping caps the
 * quantity at available stock, spreads it over the lines oldest first, groups the resulting pick
 * details by order, and passes each processor's PickDetails to the next before a single commit.
 * GenInvMoveDetails separately splits a move quantity across inventory rows into move detail DTOs.
 */
using AutoMapper;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Model;
using Quantum.FrameWorkCore.Util;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.CustomsDeclaration.BRINEZO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Export;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Factory;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Repository.SystemManage;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class BRINEZOService : AppServiceBase
    {

        /// <summary>
        /// Fills moveQty from the inventories in list order, each row giving at most its
        /// AVAILABLE_QTY; for rows with 5 and 8 and moveQty 10 it yields details of 5 and 5. If the
        /// rows run out first, the details sum to less than requested and no error is raised; an
        /// empty list gives an empty result.
        /// </summary>
        public List<InvMoveDetailEditDTO> GenInvMoveDetails(List<vinventory_std> inventorys, string toloc, decimal moveQty, string sericalNo = "", bool isSerial = false)
        {
            List<InvMoveDetailEditDTO> details = new List<InvMoveDetailEditDTO>();

            foreach (vinventory_std inventory in inventorys)
            {
                decimal thisMove = 0;
                if (inventory.AVAILABLE_QTY >= moveQty)
                {
                    thisMove = moveQty;
                    moveQty = 0;
                }
                else
                {
                    thisMove = (decimal)inventory.AVAILABLE_QTY;
                    moveQty -= (decimal)inventory.AVAILABLE_QTY;
                }

                var detail = new InvMoveDetailEditDTO();
                detail.Extend(inventory);
                // The target LPN and case stay the same as the source, so only the location
                // changes.
                detail.TO_LPN_ID = inventory.LPN_ID;
                detail.TO_CASE_ID = inventory.CASE_ID;
                detail.TO_LOC = toloc;
                detail.MOVE_QTY = thisMove;

                // Every detail gets the same single serial entry carrying sericalNo, whatever its
                // MOVE_QTY.
                if (isSerial)
                {
                    detail.IS_SERIAL = "Y";
                    detail.SERIAL_DETAILS = new List<InvMoveSerialDetailEditDTO>()
                    {
                        new InvMoveSerialDetailEditDTO()
                        {
                            SERIAL_NO = sericalNo,
                            LOC = inventory.LOC,
                            TO_LOC = toloc,
                            LOT = inventory.LOT,
                            LPN_ID = inventory.LPN_ID,
                            TO_LPN_ID = inventory.LPN_ID,
                            CASE_ID = inventory.CASE_ID,
                            TO_CASE_ID = inventory.CASE_ID,
                            SKU_ID = inventory.SKU_ID,
                            SKU_NAME = inventory.SKU_ID,
                            OWNER_ID = inventory.OWNER_ID,
                        }
                    };
                }

                details.Add(detail);


                // Stops once demand is met, so later rows get no detail; a non-positive moveQty
                // still produces one detail for the first row before stopping.
                if (moveQty <= 0)
                {
                    break;
                }
            }

            return details;
        }

        public List<UrgentShippingOrderDetailDTO> SearchUrgentShippingOrderDetail(UrgentShippingOrderDetailQueryDTO query)
        {
            // Matches the request ship date within [that day 00:00, next day 00:00) together with
            // product line and shift, then keeps distinct order IDs.
            var shippingOrderIdList = repo
                                      .GetQueryableByQuery<shipping_order>(x => x.REQUEST_SHIP_DATE.HasValue && x.REQUEST_SHIP_DATE >= query.REQUEST_SHIP_DATE.Date && x.REQUEST_SHIP_DATE < query.REQUEST_SHIP_DATE.Date.AddDays(1) && x.PRODUCT_LINE == query.PRODUCT_LINE && x.WORK_SHIFT == query.WORK_SHIFT)
                                      .Select(x => x.SHIPPING_ORDER_ID)
                                      .Distinct()
                                      .ToList();

            if (!shippingOrderIdList.Any())
            {
                throw new BusinessException("没有查询到匹配的出库单");
            }

            // A line matches when its LOT_ATTR01 equals the requested one or is empty, so blank
            // lines accept any lot; only status codes 10 and 55 are taken, oldest first.
            var details = repo
                          .GetQueryableByQuery<v_shipping_detail_list>(x => shippingOrderIdList.Contains(x.SHIPPING_ORDER_ID) && x.SKU_ID == query.SKU_ID && (x.LOT_ATTR01 == query.LOT_ATTR01 || string.IsNullOrEmpty(x.LOT_ATTR01)) && new int[]
                          {
                              10,
                              55
                          }.Contains(x.ORDER_STATUS_SC))
                          .OrderBy(x => x.CREATED_DATE)
                          .Select(x => new UrgentShippingOrderDetailDTO()
                          {
                              EXTERNAL_ORDER_ID = x.EXTERNAL_ORDER_ID,
                              SHIPPING_ORDER_ID = x.SHIPPING_ORDER_ID,
                              SHIPPING_ORDER_LINE_ID = x.LINE_ID,
                              DIFFERENCE_QTY = CommonMethod.GetDecReduce(x.ORDER_QTY, x.ALLOCATED_QTY, x.PICKED_QTY, x.SHIPPED_QTY),
                              ORDER_QTY = x.ORDER_QTY.GetValueOrDefault(),
                              SHIPPED_QTY = x.SHIPPED_QTY.GetValueOrDefault(),
                          })
                          .ToList();

            if (!details.Any())
            {
                throw new BusinessException("没有查询到匹配的出库明细");
            }

            return details;
        }

        public void UrgentShipping(UrgentShippingDTO shipping)
        {
            LogEx.LogInfo($"急件发货请求数据");
            shipping.LogObject();

            var inventorySearch = shipping.INVENTORY_SEARCH;

            #region 查询库存

            // Blocks on the async query; all five search fields must match exactly and only rows
            // with positive availability are returned.
            var inventorys = repo.GetByQueryAsync<vinventory>(x => x.SKU_ID == inventorySearch.SKU_ID && x.CASE_ID == inventorySearch.CASE_ID && x.LPN_ID == inventorySearch.LPN_ID && x.EXTERNAL_LOT == inventorySearch.EXTERNAL_LOT && x.LOT_ATTR01 == inventorySearch.LOT_ATTR01 && x.AVAILABLE_QTY > 0).Result;

            // Summing nullable decimals gives 0 for an empty result, so no matching stock falls
            // into the exception below.
            var inventoryQty = inventorys.Sum(x => x.AVAILABLE_QTY);
            if (inventoryQty <= 0)
            {
                throw new BusinessException("没有查询到可用的库存");
            }

            // Takes the smaller of available and requested quantity: 30 available and 50 requested
            // ships 30.
            var shippingQty = inventoryQty < shipping.SHIPPING_QTY ? inventoryQty ?? 0 : shipping.SHIPPING_QTY;

            #endregion

            #region 查询出库明细

            var shippingOrderDetailList = new List<shipping_order_detail>();
            // Queries per order so each lookup pairs one order ID with that order's own line IDs;
            // lines outside status 10/55 or with nothing left to ship are dropped.
            foreach (var urgentShippingOrderDetail in shipping.SHIPPING_ORDER_DETAIL_LIST.GroupBy(x => x.SHIPPING_ORDER_ID))
            {
                var lineIdList1 = urgentShippingOrderDetail.Select(x => x.SHIPPING_ORDER_LINE_ID).ToList();
                var details = repo.GetByQueryAsync<shipping_order_detail>(x => x.SHIPPING_ORDER_ID == urgentShippingOrderDetail.Key && lineIdList1.Contains(x.LINE_ID) && new int[]
                                   {
                                       10,
                                       55
                                   }.Contains(x.ORDER_STATUS_SC) && (x.ORDER_QTY - x.ALLOCATED_QTY - x.PICKED_QTY - x.SHIPPED_QTY) > 0, true, false);
                shippingOrderDetailList.AddRange(details.Result);
            }

            if (!shippingOrderDetailList.Any())
            {
                throw new BusinessException("没有查询匹配的出库明细");
            }

            #endregion

            #region 分配、发货、拣货

            var allocationProcessor = CreateProcessor<AllocationProcessor>();
            var pickProcessor = CreateProcessor<PickProcessor>();
            var shippingProcessor = CreateProcessor<ShippingProcessor>();
            var pickDetails = new List<ShippingPickDetailQueryDTO>();
            // Oldest lines are served first, each taking the smaller of the remaining quantity and
            // its open quantity: with 30 to ship and lines open for 20 and 15, they get 20 and 10,
            // then the loop stops.
            foreach (var shippingOrderDetail in shippingOrderDetailList.OrderBy(x => x.CREATED_DATE))
            {
                // Initialized to the line's order before pick details are generated for it.
                allocationProcessor.Init(shippingOrderDetail.SHIPPING_ORDER_ID);
                var diffQty = CommonMethod.GetDecReduce(shippingOrderDetail.ORDER_QTY, shippingOrderDetail.ALLOCATED_QTY, shippingOrderDetail.PICKED_QTY, shippingOrderDetail.SHIPPED_QTY);
                var orderShippingQty = shippingQty <= diffQty ? shippingQty : diffQty;
                var thisPickDetails = allocationProcessor.GenerateShippingPickDetails(new List<shipping_order_detail> { shippingOrderDetail }, inventorys, orderShippingQty);
                // Every generated pick detail is marked as not batch consolidated.
                thisPickDetails.ForEach(x => { x.BATCH_CONSOLIDATED_PICK = "N"; });
                pickDetails.AddRange(thisPickDetails);

                shippingQty -= orderShippingQty;
                if (shippingQty <= 0)
                {
                    break;
                }
            }

            LogEx.LogInfo("创建分配明细");
            pickDetails.LogList();

            // For each order the steps must run in this order, since allocation output feeds
            // picking and picking output feeds shipping.
            foreach (var orderPickDetails in pickDetails.GroupBy(x => x.SHIPPING_ORDER_ID))
            {
                var orderId = orderPickDetails.Key;
                var thisPickDetails = orderPickDetails.ToList();

                // 分配
                LogEx.LogInfo($"出库单[{orderId}]执行分配、发货、拣货");
                // The same processor instances serve every order, so each is re-initialized with
                // the current order before its data is set.
                allocationProcessor.Init(orderId);
                allocationProcessor.SetProcessData(thisPickDetails);
                allocationProcessor.Exceute(orderId);

                LogEx.LogInfo("分配数据");
                allocationProcessor.PickDetails.LogList();

                // 拣货
                pickProcessor.Init(orderId);
                pickProcessor.SetProcessData(allocationProcessor.PickDetails);
                pickProcessor.Exceute(orderId);

                LogEx.LogInfo("拣货数据");
                pickProcessor.PickDetails.LogList();

                // 发货
                shippingProcessor.Clear();
                // The shipping processor is cleared before Init on every pass, unlike the other
                // two.
                shippingProcessor.Init(orderId);
                shippingProcessor.SetProcessData(pickProcessor.PickDetails);
                shippingProcessor.Exceute(orderId);
            }

            #endregion

            // Runs once, with an empty callback, only after every grouped order has been
            // allocated, picked and shipped.
            this.Commit(() =>
            {

            });
        }

        /// <summary>
        /// A processor of the type, resolved from this service's work context.
        /// </summary>
        private T CreateProcessor<T>()
        {
            // UrgentShipping calls this once per processor type and reuses each instance across
            // all orders.
            return Unity.Resolve<T>();
        }
    }
}
