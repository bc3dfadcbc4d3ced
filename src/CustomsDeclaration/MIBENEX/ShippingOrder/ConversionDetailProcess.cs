/*
 * Converts each line of a shipping order into replacement lines counted in whole lot units, then
 * marks the order as converted. Execute first copies the current lines. It then builds new line
 * DTOs for each line from its lot and the available stock, deletes the old lines and creates the
 * new ones flagged SOD_UDF1 = "Y". Finally it narrows Details to the flagged lines, recomputes the
 * order totals from them and queues an event. The steps must run in that order: the totals read
 * the refreshed Details, and the SO_UDF8 flag set near the end is what CheckOrder rejects when the
 * order is converted again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.CustomsDeclaration.MIBENEX.ShippingOrder.CustomAllocation;

namespace SCM.WMS7.Service.CustomsDeclaration.MIBENEX.ShippingOrder
{
    public class ConversionDetailProcess : AllocationBaseProvide
    {
        private CacheSysSetting _sysSetting;

        private IShippingOrderService _shippingOrderService;

        /// <summary>
        /// Lines as they stood before conversion, filled in Execute before any replacement line is
        /// built.
        /// </summary>
        private List<shipping_order_detail> _deleteDetails;

        /// <summary>
        /// Replacement line DTOs gathered across all source lines and created together by
        /// CreateShippingOrderDetail.
        /// </summary>
        private List<ShippingOrderDetailEditDTO> _orderDetailDTOs;

        public ConversionDetailProcess(IWmsWorkContext unity) : base(unity)
        {
            _sysSetting = unity.Resolve<CacheSysSetting>();
            _shippingOrderService = unity.Resolve<IShippingOrderService>();
            _deleteDetails = new List<shipping_order_detail>();
            _orderDetailDTOs = new List<ShippingOrderDetailEditDTO>();
        }

        protected override void CheckOrder()
        {
            base.CheckOrder();
            // UpdateOrder sets SO_UDF8 to "Y", so an order that was already converted is refused
            // here after the base checks.
            if (_relatedData.GetUdf().SO_UDF8 == "Y")
            {
                throw new BusinessException(C.R("出库单订单量已经转换完成"));
            }
        }

        private void CheckOrderDetail()
        {
            if (StringHelper.IsEmpty(Details))
            {
                throw new BusinessException(C.R("出库单明细为空"));
            }
        }

        public void Execute()
        {
            _sysSetting.Register(Order.OWNER_ID);
            CheckOrderDetail();
            // The old lines are copied into their own list, so later changes to Details by
            // RefreshDetails do not change what gets deleted.
            _deleteDetails.AddRange(Details);
            foreach (shipping_order_detail detail in Details)
            {
                // Every line's lot is checked and its replacements are built before anything is
                // deleted, so a stock shortage on any line throws with no line removed yet.
                CheckDetailLot(_relatedData.GetDetailLot(detail.LINE_ID));
                _orderDetailDTOs.AddRange(BuildNewDetails(detail));
            }
            DeleteOldShippingOrderDetail();
            CreateShippingOrderDetail();
            // RefreshDetails must come before UpdateOrder, because UpdateOrder sums the totals
            // over Details.
            RefreshDetails();
            UpdateOrder();
            SendMessage();
        }

        /// <summary>
        /// Queues the converted order as a post event in the warehouse's event_log (sent after the commit
        /// by the caller's SendEventMessage); the event name is not shown in this tree, so it is this
        /// process's name.
        /// </summary>
        private void SendMessage()
        {
            _unity.Resolve<SCM.WMS7.Service.Tools.MessageTool>().SaveUdfPostEventLog(nameof(ConversionDetailProcess), Order, Order.SHIPPING_ORDER_ID, isDbInsert: true);
        }

        private void RefreshDetails()
        {
            // Keeps only the lines whose detail UDF has SOD_UDF1 = "Y", the flag that
            // CreateShippingOrderDetail puts on every new line.
            List<decimal> lineIds = (from x in _relatedData.GetDetailUdfs()
                                     where x.SOD_UDF1 == "Y"
                                     select x.LINE_ID).ToList();
            SetDetails((from x in _relatedData.GetDetails()
                        where lineIds.Contains(x.LINE_ID)
                        select x).ToList());
        }

        private void UpdateOrder()
        {
            _relatedData.GetUdf().SO_UDF8 = "Y";
            // In the running example the order ends with TOTAL_ORDER_QTY 1 + 1 + 1 = 3 and
            // TOTAL_ORIGINAL_QTY 10 + 10 + 5 = 25.
            Order.TOTAL_ORDER_QTY = Details.Sum((shipping_order_detail x) => x.ORDER_QTY);
            Order.TOTAL_ORIGINAL_QTY = Details.Sum((shipping_order_detail x) => x.ORIGINAL_QTY);
        }

        private List<ShippingOrderDetailEditDTO> BuildNewDetails(shipping_order_detail detail)
        {
            // Each remainder line is ordered as exactly this many units and takes this much from
            // one inventory row.
            int minRemainStep = 1;
            LogEx.LogInfo($"开始转换出库单{detail.SHIPPING_ORDER_ID}明细{detail.LINE_ID}");
            shipping_detail_lot detailLot = _relatedData.GetDetailLot(detail.LINE_ID);
            // LOT_ATTR03 holds the size of one unit, and order_qty is the number of whole units
            // that fit in ORDER_QTY. For example, ORDER_QTY 25 and LOT_ATTR03 "10" give order_qty
            // 2, and further down remainOrderQty 25 - 20 = 5.
            decimal needQty = CommonMethod.ConvertString2Decimal(detailLot.LOT_ATTR03);
            decimal order_qty = Math.Floor(CommonMethod.GetDecDivide(detail.ORDER_QTY, needQty));
            List<vinventory> availableInvs = GetOrderDetailInvs(detailLot, detail.SKU_ID, IsFilterOrderDetailInv: true);
            // Stock is checked in whole units against the summed available quantity of the
            // matching rows; the leftover is checked separately below.
            if (StringHelper.IsEmpty(availableInvs) || availableInvs.Sum((vinventory x) => x.AVAILABLE_QTY) < order_qty)
            {
                throw new BusinessException(C.R("货品[" + detail.SKU_ID + "]批次02[" + detailLot.LOT_ATTR02 + "]批次03[" + detailLot.LOT_ATTR03 + "]库存量不足"));
            }
            List<ShippingOrderDetailEditDTO> newDetails = new List<ShippingOrderDetailEditDTO>();
            decimal remainOrderQty = CommonMethod.GetDecReduce(detail.ORDER_QTY, CommonMethod.GetDecMultiply(order_qty, needQty));
            // Fills the whole units greedily across inventory rows in the order they were
            // returned, making one new line per row used; once order_qty reaches zero, the
            // remaining rows are skipped. For example, 2 units over rows with 1 and 5 available
            // give two lines of 1 unit each, and the second row is left at 4.
            foreach (vinventory inv in availableInvs)
            {
                if (!(order_qty <= 0m))
                {
                    ShippingOrderDetailEditDTO newDetail = _relatedData.BuildOrderDetailDTONew(detail.LINE_ID);
                    if (inv.AVAILABLE_QTY >= order_qty)
                    {
                        // AVAILABLE_QTY is lowered only on the in-memory row; nothing in this
                        // method saves it.
                        inv.AVAILABLE_QTY -= order_qty;
                        newDetail.ORDER_QTY = order_qty;
                        order_qty = 0m;
                    }
                    else
                    {
                        newDetail.ORDER_QTY = inv.AVAILABLE_QTY.Value;
                        order_qty -= inv.AVAILABLE_QTY.Value;
                        inv.AVAILABLE_QTY = 0m;
                    }
                    newDetail.LOC = inv.LOC;
                    // ORIGINAL_QTY turns units back into the base quantity, so these lines plus
                    // the remainder line add up to the source ORDER_QTY (10 + 10 + 5 = 25 in the
                    // example).
                    newDetail.ORIGINAL_QTY = CommonMethod.GetDecMultiply(newDetail.ORDER_QTY, needQty);
                    newDetails.Add(newDetail);
                }
            }
            // A leftover smaller than one unit becomes its own line of one unit whose lot
            // attribute 03 is the leftover itself, e.g. ORIGINAL_QTY 5 with LOT_ATTR03 "5.00". An
            // exact multiple adds no such line.
            if (remainOrderQty > 0m)
            {
                ShippingOrderDetailEditDTO remainDataDetail = _relatedData.BuildOrderDetailDTONew(detail.LINE_ID);
                remainDataDetail.ORDER_QTY = (decimal)minRemainStep;
                remainDataDetail.ORIGINAL_QTY = remainOrderQty;
                remainDataDetail.LOT_ATTR03 = remainOrderQty.ToString("0.00");
                remainDataDetail.LOT_ATTR04 = CommonMethod.ConvertString2Decimal(detailLot.LOT_ATTR04).ToString("0.00");
                // Stock for the leftover is looked up by the new line's own lot attributes, so it
                // needs rows whose lot 03 matches the leftover, holding at least one unit in
                // total.
                List<vinventory> remainInvs = GetOrderDetailInvs(remainDataDetail, detail.SKU_ID, IsFilterOrderDetailInv: true);
                if (StringHelper.IsEmpty(remainInvs) || remainInvs.Sum((vinventory x) => x.AVAILABLE_QTY) < 1m)
                {
                    throw new BusinessException(C.R("货品[" + remainDataDetail.SKU_ID + "]批次02[" + remainDataDetail.LOT_ATTR02 + "]批次03[" + remainDataDetail.LOT_ATTR03 + "]库存量不足"));
                }
                // Prefers a row that has a whole unit free; if no row does, it falls back to the
                // first row even though that row holds less than one unit.
                vinventory remainInv = remainInvs.FirstOrDefault((vinventory x) => x.AVAILABLE_QTY >= 1m) ?? remainInvs.First();
                remainInv.AVAILABLE_QTY -= (decimal)minRemainStep;
                remainDataDetail.LOC = remainInv.LOC;
                newDetails.Add(remainDataDetail);
            }
            return newDetails;
        }

        private void DeleteOldShippingOrderDetail()
        {
            // When there is nothing to delete, the service is not initialised at all.
            if (StringHelper.IsEmpty(_deleteDetails))
            {
                return;
            }
            // The service is initialised for this order before each batch of deletes or creates.
            _shippingOrderService.Init(Order.SHIPPING_ORDER_ID);
            foreach (shipping_order_detail detail in _deleteDetails)
            {
                _shippingOrderService.DeleteDetail(detail);
            }
        }

        private void CreateShippingOrderDetail()
        {
            if (!StringHelper.IsEmpty(_orderDetailDTOs))
            {
                _orderDetailDTOs.ForEach(delegate (ShippingOrderDetailEditDTO x)
                {
                    // SOD_UDF1 = "Y" marks a line as converted; RefreshDetails and
                    // GenerateShippingAllocateDetailProcess.CheckDetail both depend on it.
                    // LOT_ATTR03 and LOT_ATTR04 are rewritten with two decimals so every new line
                    // carries the same text form.
                    x.SOD_UDF1 = "Y";
                    x.LOT_ATTR03 = CommonMethod.ConvertString2Decimal(x.LOT_ATTR03).ToString("0.00");
                    x.LOT_ATTR04 = CommonMethod.ConvertString2Decimal(x.LOT_ATTR04).ToString("0.00");
                });
                _shippingOrderService.Init(Order.SHIPPING_ORDER_ID);
                _shippingOrderService.CreateOrderDetailsNew(_orderDetailDTOs);
            }
        }
    }
}
