/*
 * Lets all lines of one shipping order that share an owner, SKU and lot-attribute key be allocated
 * as one line, then splits the resulting picks back across the original lines. Init groups the
 * lines and makes the first line of each multi-line group the summary line, keeping its own
 * quantities and overwriting them with the group totals. Allocation then runs against the summary
 * lines only, since GetCanAllocateDetails drops every other grouped line. ReCalcAllocateData must
 * run after allocation: it restores the summary line's own quantities and reassigns its pick
 * records line by line, splitting any pick that crosses a line boundary.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.Processor
{
    public class AllocateSkuSummaryByOrderProcessor
    {
        /// <summary>
        /// Keyed by each group's summary line (the first line of the group); filled only by Init,
        /// which replaces it on every call.
        /// </summary>
        private Dictionary<shipping_order_detail, AllocateSkuSummaryByOrderData> summaryDetails;
        /// <summary>
        /// Built lazily on the first IsSummaryOtherDetail call from whatever summaryDetails holds
        /// at that moment; nothing shown clears it afterwards.
        /// </summary>
        private HashSet<shipping_order_detail> summaryOtherDetails;

        public AllocateSkuSummaryByOrderProcessor()
        {

        }

        public IEnumerable<shipping_order_detail> OrderDetails { get; private set; }

        public bool IsValid(shipping_order order)
        {
            return order.IS_SKU_SUMMARY_ALLOCATE == "Y";
        }

        /// <summary>
        /// Re-reads, through another repository, the lines that beforeProcess grouped under
        /// orderDetail and regroups them here. If orderDetail is not a summary line in
        /// beforeProcess, this instance is left with an empty map.
        /// </summary>
        public void InitByOtherDBContent(AllocateSkuSummaryByOrderProcessor beforeProcess, CrudRepositoryBase repo, shipping_order_detail orderDetail)
        {
            summaryDetails = new Dictionary<shipping_order_detail, AllocateSkuSummaryByOrderData>();
            var summaryData = beforeProcess.GetAllocateSkuSummaryByOrderData(orderDetail);

            if (summaryData == null)
            {
                return;
            }

            var orderId = summaryData.SummaryOrderDetail.SHIPPING_ORDER_ID;
            var lineIds = summaryData.OrderDetails.Select(n => n.LINE_ID).ToArray();

            var orderDetails = repo.GetByQuery<shipping_order_detail>(n => n.SHIPPING_ORDER_ID == orderId && lineIds.Contains(n.LINE_ID));

            Init(repo, orderDetails, null);
        }


        /// <summary>
        /// Groups the lines the same way Init does but keeps single-line groups too, keying each
        /// list by its first line. Each line needs exactly one matching lot record, or the lookup
        /// throws.
        /// </summary>
        public Dictionary<shipping_order_detail, List<shipping_order_detail>> GetCanAllocateDetails(CrudRepositoryBase repo, IEnumerable<shipping_order_detail> orderDetails, IEnumerable<shipping_detail_lot> orderDetailLots)
        {
            if (orderDetails == null || orderDetails.Count() == 0)
            {
                return new Dictionary<shipping_order_detail, List<shipping_order_detail>>();
            }

            if (orderDetailLots == null)
            {
                // Lot records are loaded for every order the lines belong to, not just the given
                // lines.
                var orderIds = orderDetails.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToArray();
                orderDetailLots = repo.GetByQuery<shipping_detail_lot>(n => orderIds.Contains(n.SHIPPING_ORDER_ID));
            }


            // The property names of LotAttributeDTO pick which lot values feed the group key, so
            // adding a property there changes which lines merge.
            var lotKeys = typeof(LotAttributeDTO).GetProperties().Select(n => n.Name).ToArray();

            var lotMap = orderDetailLots.ToDictionary(n => CommonMethod.GenerateUniqueKey(n.SHIPPING_ORDER_ID, n.LINE_ID.ToString()), n => n);

            var result = orderDetails.GroupBy(n =>
            {
                var orderLot = lotMap[CommonMethod.GenerateUniqueKey(n.SHIPPING_ORDER_ID, n.LINE_ID.ToString())];
                return Tuple.Create(n.SHIPPING_ORDER_ID, n.SKU_OWNER_ID ?? n.OWNER_ID, n.SKU_ID, CommonMethod.GenerateUniqueKey(orderLot, lotKeys));
            }).ToDictionary(n => n.First(), n => n.ToList());


            return result;
        }


        /// <summary>
        /// Fewer than two lines cannot form a group, so the map stays empty. Only groups with more
        /// than one line are recorded.
        /// </summary>
        public void Init(CrudRepositoryBase repo, IEnumerable<shipping_order_detail> orderDetails, IEnumerable<shipping_detail_lot> orderDetailLots)
        {
            summaryDetails = new Dictionary<shipping_order_detail, AllocateSkuSummaryByOrderData>();

            if (orderDetails == null || orderDetails.Count() <= 1)
            {
                return;
            }

            if (orderDetailLots == null)
            {
                var orderIds = orderDetails.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToArray();
                orderDetailLots = repo.GetByQuery<shipping_detail_lot>(n => orderIds.Contains(n.SHIPPING_ORDER_ID));
            }


            var lotKeys = typeof(LotAttributeDTO).GetProperties().Select(n => n.Name).ToArray();

            var lotMap = orderDetailLots.ToDictionary(n => CommonMethod.GenerateUniqueKey(n.SHIPPING_ORDER_ID, n.LINE_ID.ToString()), n => n);

            foreach (var item in orderDetails.GroupBy(n =>
            {
                var orderLot = lotMap[CommonMethod.GenerateUniqueKey(n.SHIPPING_ORDER_ID, n.LINE_ID.ToString())];
                // Group key: order, SKU owner (falling back to the order owner), SKU and the lot
                // key built from the line's lot record.
                return Tuple.Create(n.SHIPPING_ORDER_ID, n.SKU_OWNER_ID ?? n.OWNER_ID, n.SKU_ID, CommonMethod.GenerateUniqueKey(orderLot, lotKeys));
            }).Where(n => n.Count() > 1))
            {
                var summaryOrderDetail = item.First();

                // Snapshot the summary line's own quantities before they are replaced by the
                // totals below; null quantities count as 0.
                var summaryData = new AllocateSkuSummaryByOrderData
                {
                    SummaryOrderDetail = summaryOrderDetail,
                    OrderDetails = item.ToList(),
                    OrderQty = summaryOrderDetail.ORDER_QTY ?? 0,
                    AllocatedQty = summaryOrderDetail.ALLOCATED_QTY ?? 0,
                    PickedQty = summaryOrderDetail.PICKED_QTY ?? 0,
                    ShippedQty = summaryOrderDetail.SHIPPED_QTY ?? 0,
                };

                var otherOrderDetail = new List<shipping_order_detail>(summaryData.OrderDetails);
                otherOrderDetail.Remove(summaryData.SummaryOrderDetail);
                summaryData.OtherOrderDetails = otherOrderDetail;


                // Example: lines ordering 5, 3 and 2 give the summary line ORDER_QTY 10, while
                // OrderQty keeps 5. Nulls are skipped by Sum.
                summaryOrderDetail.ORDER_QTY = summaryData.OrderDetails.Sum(n => n.ORDER_QTY);
                summaryOrderDetail.ALLOCATED_QTY = summaryData.OrderDetails.Sum(n => n.ALLOCATED_QTY);
                summaryOrderDetail.PICKED_QTY = summaryData.OrderDetails.Sum(n => n.PICKED_QTY);
                summaryOrderDetail.SHIPPED_QTY = summaryData.OrderDetails.Sum(n => n.SHIPPED_QTY);

                // Allocation must not change this total; ReCalcAllocateData throws if it no longer
                // matches.
                summaryData.OrgTotalOrderQty = summaryOrderDetail.ORDER_QTY ?? 0;

                summaryDetails.Add(summaryOrderDetail, summaryData);
            }
        }

        private AllocateSkuSummaryByOrderData GetAllocateSkuSummaryByOrderData(shipping_order_detail orderDetail)
        {
            if (IsSummaryDetail(orderDetail) == false)
            {
                return null;
            }

            var summaryOrderDetail = summaryDetails[orderDetail];

            return summaryOrderDetail;
        }

        public bool IsSummaryDetail(shipping_order_detail orderDetail)
        {
            return summaryDetails.ContainsKey(orderDetail);
        }

        public bool IsSummaryOtherDetail(shipping_order_detail item)
        {
            if (summaryOtherDetails == null)
            {
                summaryOtherDetails = new HashSet<shipping_order_detail>(summaryDetails.SelectMany(n => n.Value.OtherOrderDetails));
            }

            return summaryOtherDetails.Contains(item);
        }


        /// <summary>
        /// Acts only when this instance holds exactly one group whose summary line has the same
        /// order and line id as orderDetail. It undoes the totals on beforeProcess's copy of that
        /// line, then redistributes picks here. orderDetail must be a summary line in beforeProcess
        /// or the lookup throws.
        /// </summary>
        public void ReCalcAllocateData(AllocateSkuSummaryByOrderProcessor beforeProcess, IWmsWorkContext unity, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap, shipping_order_detail orderDetail)
        {
            if (summaryDetails.Count == 1)
            {
                var converOrderDetail = summaryDetails.Keys.First();

                if (converOrderDetail.SHIPPING_ORDER_ID == orderDetail.SHIPPING_ORDER_ID
                    && converOrderDetail.LINE_ID == orderDetail.LINE_ID)
                {
                    ResetBeforeAllocateQty(beforeProcess.summaryDetails[orderDetail]);

                    ReCalcAllocateData(unity, unitOfWorkWrap, converOrderDetail);
                }
            }
        }

        /// <summary>
        /// Does nothing without a unit of work, for a non-summary line, or when no pick records
        /// point at the summary line.
        /// </summary>
        public void ReCalcAllocateData(IWmsWorkContext unity, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap, shipping_order_detail orderDetail)
        {
            if (unitOfWorkWrap == null)
            {
                return;
            }

            if (IsSummaryDetail(orderDetail) == false)
            {
                return;
            }

            var pickDetails = unitOfWorkWrap.GetByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == orderDetail.SHIPPING_ORDER_ID
                  && n.ORDER_LINE_ID == orderDetail.LINE_ID);

            if (pickDetails.Count == 0)
            {
                return;
            }

            //整单汇总修改预分配


            var db = unity.Resolve<CrudRepositoryBase>();

            var outboundService = unity.Resolve<OutboundCommonMethod>();
            var NextNumGenService = unity.Resolve<NextNumGenService>();

            AllocateSkuSummaryByOrderData summaryData = summaryDetails[orderDetail];

            if (summaryData.SummaryOrderDetail.ORDER_QTY != summaryData.OrgTotalOrderQty)
            {
                throw new BusinessException(orderDetail.SHIPPING_ORDER_ID + "," + orderDetail.LINE_ID + ":" + C.R("整单汇总分配不支持改变订单量"));
            }

            // Reloads the summary line and puts back its own quantities, so the loop below fills
            // every line from its own remaining need.
            ResetBeforeAllocateQty(summaryData, db);

            var pickIndex = 0;

            var newAdd = new List<shipping_pick_detail>();

            var lastOrderDetail = summaryData.OrderDetails.Last();

            // Walks the group lines in order, handing out pick records from pickIndex onward.
            // Trace: lines needing 5, 3 and 2 with picks of 4 and 6. Line one takes 4, then 1
            // split off the 6. Line two takes 3 of the remaining 5. The last line gets the final
            // 2.
            foreach (var subOrderDetail in summaryData.OrderDetails)
            {
                shipping_pick_detail pickData;

                decimal qty;

                while (true)
                {
                    pickData = pickDetails.Get(pickIndex);

                    // Remaining need of the line; if any quantity is null, the whole result is
                    // null and counts as 0.
                    var qty_last = (subOrderDetail.ORDER_QTY - subOrderDetail.ALLOCATED_QTY
                        - subOrderDetail.PICKED_QTY - subOrderDetail.SHIPPED_QTY) ?? 0;

                    // A non-last line with nothing left to fill takes no pick.
                    if (subOrderDetail != lastOrderDetail && qty_last <= 0)
                    {
                        break;
                    }

                    // The last line takes each pick whole, so any quantity left over lands on it.
                    if (subOrderDetail == lastOrderDetail)
                    {
                        qty = pickData.ALLOCATED_QTY ?? 0;
                    }
                    else
                    {
                        qty = qty_last >= (pickData.ALLOCATED_QTY ?? 0) ? pickData.ALLOCATED_QTY ?? 0 : qty_last;
                    }

                    pickData.ORDER_LINE_ID = subOrderDetail.LINE_ID;

                    subOrderDetail.ALLOCATED_QTY += qty;
                    // Status is recomputed after every added quantity, so it reflects the
                    // allocation made so far.
                    subOrderDetail.ORDER_STATUS_SC = outboundService.GetShippingOrderDetailStatus(subOrderDetail.SHIPPING_ORDER_ID, subOrderDetail.LINE_ID, unity, subOrderDetail, null, null);

                    // A fully used pick moves the cursor on. A partly used one is cut down to qty,
                    // and a copy holding the rest, with a new PICK_ID, takes its place in the
                    // list, so the next line starts from that remainder.
                    if (qty == (pickData.ALLOCATED_QTY ?? 0))
                    {
                        pickIndex++;
                    }
                    else
                    {
                        var spdiff = (pickData.ALLOCATED_QTY ?? 0) - qty;
                        pickData.ALLOCATED_QTY = qty;

                        var newPickDetail = WmsAutoMapper.Mapper.Map<shipping_pick_detail, shipping_pick_detail>(pickData);
                        newPickDetail.PICK_ID = NextNumGenService.GenNextNumStr("SHIPPING_PICK_DETAIL", 1, unity).First();
                        newPickDetail.ALLOCATED_QTY = spdiff;


                        pickDetails.RemoveAt(pickIndex);
                        pickDetails.Insert(pickIndex, newPickDetail);

                        newAdd.Add(newPickDetail);
                    }

                    // Stop once every pick is handed out. Also stop when this line's need is
                    // covered (qty_last <= qty) and move to the next line.
                    if (pickIndex == pickDetails.Count)
                    {
                        break;
                    }
                    if (qty_last <= qty)
                    {
                        break;
                    }
                }

                // With no picks left, the remaining lines keep their restored quantities.
                if (pickIndex == pickDetails.Count)
                {
                    break;
                }
            }

            // Existing pick records were changed in place; only the split-off copies are new rows
            // to insert.
            unitOfWorkWrap.Insert(newAdd);
        }


        /// <summary>
        /// No-op when the line is not a summary line of this instance.
        /// </summary>
        public void ResetBeforeAllocateQty(shipping_order_detail orderDetail)
        {
            AllocateSkuSummaryByOrderData summaryData = GetAllocateSkuSummaryByOrderData(orderDetail);

            if (summaryData == null)
            {
                return;
            }

            ResetBeforeAllocateQty(summaryData);
        }


        /// <summary>
        /// When crud is given, the summary line is reloaded first, then its pre-grouping quantities
        /// are written back over the totals.
        /// </summary>
        static void ResetBeforeAllocateQty(AllocateSkuSummaryByOrderData summaryData, CrudRepositoryBase crud = null)
        {
            if (crud != null)
            {
                crud.Reload(summaryData.SummaryOrderDetail);
            }

            summaryData.SummaryOrderDetail.ORDER_QTY = summaryData.OrderQty;
            summaryData.SummaryOrderDetail.ALLOCATED_QTY = summaryData.AllocatedQty;
            summaryData.SummaryOrderDetail.PICKED_QTY = summaryData.PickedQty;
            summaryData.SummaryOrderDetail.SHIPPED_QTY = summaryData.ShippedQty;
        }

        /// <summary>
        /// Removes the non-summary lines of this order's groups so allocation only sees summary
        /// lines and lines that were never grouped. The array is returned unchanged when nothing is
        /// grouped for the order.
        /// </summary>
        public shipping_order_detail[] GetCanAllocateDetails(string orderId, shipping_order_detail[] orderDetails)
        {
            if (this.summaryDetails.Count == 0)
            {
                return orderDetails;
            }

            var specialDetails = this.summaryDetails.Where(n => n.Key.SHIPPING_ORDER_ID == orderId)
             .SelectMany(n => n.Value.OtherOrderDetails).ToArray();

            if (specialDetails.Length == 0)
            {
                return orderDetails;
            }

            var canAllocateDetails = orderDetails.ToList();
            canAllocateDetails.RemoveAll(specialDetails);

            return canAllocateDetails.ToArray();
        }



        /// <summary>
        /// One group: its summary line, every line in order (summary first), the lines other than
        /// the summary, the group's total order quantity, and the summary line's own quantities
        /// from before the totals were written.
        /// </summary>
        class AllocateSkuSummaryByOrderData
        {
            public shipping_order_detail SummaryOrderDetail { get; set; }

            public List<shipping_order_detail> OrderDetails { get; set; }
            public List<shipping_order_detail> OtherOrderDetails { get; set; }

            /// <summary>
            /// Group ORDER_QTY total at Init, compared with the summary line during recalculation.
            /// </summary>
            public decimal OrgTotalOrderQty { get; set; }

            public decimal OrderQty { get; set; }
            public decimal AllocatedQty { get; set; }
            public decimal PickedQty { get; set; }
            public decimal ShippedQty { get; set; }
        }
    }
}
