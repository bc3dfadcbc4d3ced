/*
 * Merges order lines that share owner, SKU and lot attributes into one summary line, so that
 * allocation runs once per group, and then splits the resulting pick records back across the
 * group's lines. Init(repo, ...) builds a map from each group's first line to the group's saved
 * data and writes the group totals onto that first line. GetCanAllocateDetails then hides the
 * group's other lines from allocation. After a summary line is allocated, ReCalcAllocateData
 * restores its own quantities and hands its pick records out line by line, splitting a record when
 * a line needs only part of it. Init(repo, ...) must run before IsSummaryDetail,
 * ReCalcAllocateData and GetCanAllocateDetails, which read the map without a null check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Outbound;
using SCM.RoleManage.DTO;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service.Common.Processor
{
    /// <summary>
    /// 门店汇总分配处理类
    /// </summary>
    public class AllocateSkuSummaryByCustomerProcessor
    {
        /// <summary>
        /// Maps each group's first detail (the summary line) to its group data. Only groups of two
        /// or more details get an entry.
        /// </summary>
        private Dictionary<shipping_order_detail, AllocateSkuSummaryByCustomerData> summaryDetails;

        private HashSet<shipping_order_detail> summaryOtherDetails;

        /// <summary>
        /// 参与分配的明细
        /// </summary>
        public IEnumerable<shipping_order_detail> OrderDetails { get; private set; }

        /// <summary>
        /// 订单次发明细个数统计
        /// </summary>
        /// <param name="repo"></param>
        /// <param name="orderDetails"></param>
        /// <param name="orderDetailLots"></param>
        public void Init(CrudRepositoryBase repo, IEnumerable<shipping_order_detail> orderDetails, IEnumerable<shipping_detail_lot> orderDetailLots)
        {
            // The map is replaced on every call, so earlier groups are dropped. It is created
            // before the empty check, so later methods see an empty map rather than null when no
            // details are given.
            this.summaryDetails = new Dictionary<shipping_order_detail, AllocateSkuSummaryByCustomerData>();

            if (orderDetails == null || orderDetails.Count() == 0) return;

            if (orderDetailLots == null)
            {
                // When no lots are passed in, the lot records of every involved order are loaded.
                var orderIds = orderDetails.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToArray(); ;
                orderDetailLots = repo.GetByQuery<shipping_detail_lot>(n => orderIds.Contains(n.SHIPPING_ORDER_ID));
            }

            // The property names of LotAttributeDTO choose which lot fields go into the grouping
            // key.
            var lotKeys = typeof(LotAttributeDTO).GetProperties().Select(n => n.Name).ToArray();

            // Each detail needs exactly one lot record for its order and line. A duplicate pair
            // makes ToDictionary throw, and a detail with no lot makes the lookup in the grouping
            // throw KeyNotFoundException.
            var lotMap = orderDetailLots.ToDictionary(n => CommonMethod.GenerateUniqueKey(n.SHIPPING_ORDER_ID, n.LINE_ID.ToString()), n => n);
            // Groups by owner (the SKU owner, falling back to the order owner), SKU and
            // lot-attribute key, so only lines that draw on the same stock are merged.
            var linkGroups = orderDetails.GroupBy(n => new { Owner = n.SKU_OWNER_ID ?? n.OWNER_ID, Sku = n.SKU_ID, LotKey = CommonMethod.GenerateUniqueKey(lotMap[CommonMethod.GenerateUniqueKey(n.SHIPPING_ORDER_ID, n.LINE_ID.ToString())], lotKeys) });

            // Single-line groups keep their own quantities and are not tracked.
            foreach (var linkGroup in linkGroups.Where(n => n.Count() > 1))
            {
                var firstDetail = linkGroup.First();
                // OrderQty, AllocatedQty, PickedQty and ShippedQty hold the first line's own
                // values, read before the sums below overwrite them, so that
                // ResetBeforeAllocateQty can put them back.
                var linkDetailsItem = new AllocateSkuSummaryByCustomerData
                {
                    SummaryOrderDetail = firstDetail,
                    OrderDetails = linkGroup.ToList(),
                    OrderQty = firstDetail.ORDER_QTY.GetValueOrDefault(),
                    AllocatedQty = firstDetail.ALLOCATED_QTY.GetValueOrDefault(),
                    PickedQty = firstDetail.PICKED_QTY.GetValueOrDefault(),
                    ShippedQty = firstDetail.SHIPPED_QTY.GetValueOrDefault(),
                };

                // Copying before Remove keeps OrderDetails as the whole group, with the first line
                // at its head.
                var otherOrderDetails = new List<shipping_order_detail>(linkDetailsItem.OrderDetails);
                otherOrderDetails.Remove(linkDetailsItem.SummaryOrderDetail);
                linkDetailsItem.OtherOrderDetails = otherOrderDetails;

                // Sum skips null quantities; for example, order quantities 5, null and 3 put 8 on
                // the first line.
                firstDetail.ORDER_QTY = linkDetailsItem.OrderDetails.Sum(n => n.ORDER_QTY);
                firstDetail.ALLOCATED_QTY = linkDetailsItem.OrderDetails.Sum(n => n.ALLOCATED_QTY);
                firstDetail.PICKED_QTY = linkDetailsItem.OrderDetails.Sum(n => n.PICKED_QTY);
                firstDetail.SHIPPED_QTY = linkDetailsItem.OrderDetails.Sum(n => n.SHIPPED_QTY);

                // Saved so that ReCalcAllocateData can detect a change to the summed order
                // quantity.
                linkDetailsItem.OrgTotalOrderQty = firstDetail.ORDER_QTY.GetValueOrDefault();

                this.summaryDetails.Add(firstDetail, linkDetailsItem);
            }
        }

        /// <summary>
        /// 重置明细中的订单量到汇总之前
        /// </summary>
        public void ResetTotalQty()
        {
            if (this.summaryDetails == null || !this.summaryDetails.Any()) return;

            foreach (var item in this.summaryDetails.Keys)
            {
                ResetBeforeAllocateQty(this.summaryDetails[item]);
            }
        }

        /// <summary>
        /// 初始化订单明细汇总数量
        /// </summary>
        /// <param name="orderDetail"></param>
        public void Init(shipping_order_detail orderDetail)
        {
            if (this.summaryDetails == null || !this.summaryDetails.Any()) return;

            if (!IsSummaryDetail(orderDetail)) return;

            var linkDetailsItem = this.summaryDetails[orderDetail];

            // The group list includes this detail, so the sums count its current values. This
            // expects the detail to hold its own quantities, as it does after
            // ResetBeforeAllocateQty.
            orderDetail.ORDER_QTY = linkDetailsItem.OrderDetails.Sum(n => n.ORDER_QTY);
            orderDetail.ALLOCATED_QTY = linkDetailsItem.OrderDetails.Sum(n => n.ALLOCATED_QTY);
            orderDetail.PICKED_QTY = linkDetailsItem.OrderDetails.Sum(n => n.PICKED_QTY);
            orderDetail.SHIPPED_QTY = linkDetailsItem.OrderDetails.Sum(n => n.SHIPPED_QTY);
        }

        AllocateSkuSummaryByCustomerData GetAllocateSkuSummaryByCustomerData(shipping_order_detail orderDetail)
        {
            if (!this.IsSummaryDetail(orderDetail)) return null;
            return summaryDetails[orderDetail];
        }

        public bool IsSummaryDetail(shipping_order_detail orderDetail)
        {
            // This lookup throws if Init(repo, ...) never ran, because the map is then null.
            return this.summaryDetails.ContainsKey(orderDetail);
        }

        public void ReCalcAllocateData(IWmsWorkContext unity, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap, shipping_order_detail orderDetail)
        {
            if (unitOfWorkWrap == null) return;
            if (!IsSummaryDetail(orderDetail)) return;

            var linkDetailsItem = this.summaryDetails[orderDetail];

            //判断汇总分配后的明细订单量(汇总分配不支持开放订单修改量!)
            if (linkDetailsItem.SummaryOrderDetail.ORDER_QTY != linkDetailsItem.OrgTotalOrderQty)
            {
                throw new BusinessException(orderDetail.SHIPPING_ORDER_ID + "," + orderDetail.LINE_ID + ":" + C.R("门店汇总分配不支持改变订单量"));
            }

            // Restores the summary line's own quantities, so that its open quantity below is its
            // own share and not the group total.
            ResetBeforeAllocateQty(linkDetailsItem);

            //这里需要重新取得shipping_pick_detail数据，因为外面的分配中处理部分业务，在这里也需要进行
            var pickDetails = unitOfWorkWrap.GetByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == orderDetail.SHIPPING_ORDER_ID && n.ORDER_LINE_ID == orderDetail.LINE_ID);
            // With no pick records, nothing is redistributed and the summary line keeps its
            // restored quantities.
            if (pickDetails.Count == 0) return;

            var shippingOrderService = unity.Resolve<OutboundCommonMethod>();
            var nextGenService = unity.Resolve<NextNumGenService>();

            //分配游标
            int allocatedCursor = 0;

            //处理好拆分行新增分配数据
            var newPickDetails = new List<shipping_pick_detail>();

            // The last line of the group absorbs whatever pick quantity remains, even beyond its
            // own open quantity.
            var lastSummaryOrderDetail = linkDetailsItem.OrderDetails.Last();
            //遍历参与分配的订单明细
            foreach (var linkDetail in linkDetailsItem.OrderDetails)
            {
                //获取对应分配数据
                shipping_pick_detail pickDetail = null;

                while (true)
                {
                    pickDetail = pickDetails.Get(allocatedCursor);

                    decimal remainNoAllocateQty = 0;
                    // The open quantity is recomputed on each pass because ALLOCATED_QTY grows as
                    // records are assigned.
                    remainNoAllocateQty = (linkDetail.ORDER_QTY - linkDetail.ALLOCATED_QTY
                        - linkDetail.PICKED_QTY - linkDetail.SHIPPED_QTY).GetValueOrDefault();

                    // A non-last line with nothing left to fill takes no record.
                    if (linkDetail != lastSummaryOrderDetail && remainNoAllocateQty <= 0)
                    {
                        break;
                    }

                    decimal thisAllocateQty = 0;
                    if (linkDetail == lastSummaryOrderDetail)
                    {
                        //全部均摊给最后一个
                        thisAllocateQty = pickDetail.ALLOCATED_QTY.GetValueOrDefault();
                    }
                    else
                    {
                        // Takes the smaller of the line's open quantity and the record's quantity.
                        thisAllocateQty = ((remainNoAllocateQty >= pickDetail.ALLOCATED_QTY.GetValueOrDefault()) ? pickDetail.ALLOCATED_QTY.GetValueOrDefault() : remainNoAllocateQty);
                    }

                    //修正分配数据
                    pickDetail.ORDER_LINE_ID = linkDetail.LINE_ID;
                    // The record moves to this line even when only part of it is used. The
                    // remainder copy below is mapped after this reassignment and gets its own line
                    // on the next pass.
                    pickDetail.SHIPPING_ORDER_ID = linkDetail.SHIPPING_ORDER_ID;
                    linkDetail.ALLOCATED_QTY = linkDetail.ALLOCATED_QTY + thisAllocateQty;
                    linkDetail.ORDER_STATUS_SC = shippingOrderService.GetShippingOrderDetailStatus(
                        linkDetail.SHIPPING_ORDER_ID, linkDetail.LINE_ID, unity, linkDetail);

                    if (thisAllocateQty == pickDetail.ALLOCATED_QTY.GetValueOrDefault())
                    {
                        // The record is used up, so the next pass starts at the following record.
                        ++allocatedCursor;
                    }
                    else
                    {
                        //修正分配数据中的分配量为可分配数
                        var remainAllocatedQty = pickDetail.ALLOCATED_QTY.GetValueOrDefault() - thisAllocateQty;
                        // The record is trimmed to the part taken. A copy with a new PICK_ID holds
                        // the rest and replaces it in the same list slot, so the next line starts
                        // from the remainder. Example: a record of 10 and an open quantity of 4
                        // leave the record at 4 and a copy of 6 at the cursor.
                        pickDetail.ALLOCATED_QTY = thisAllocateQty;
                        //重新copy一条分配数据
                        var newPickDetail = WmsAutoMapper.Mapper.Map<shipping_pick_detail, shipping_pick_detail>(pickDetail);
                        newPickDetail.PICK_ID = nextGenService.GenNextNumStr("SHIPPING_PICK_DETAIL", 1, unity).First();
                        newPickDetail.ALLOCATED_QTY = remainAllocatedQty;
                        pickDetails.RemoveAt(allocatedCursor);
                        pickDetails.Insert(allocatedCursor, newPickDetail);
                        // A copy that is trimmed again later is the same object, so the final
                        // insert saves its last quantity.
                        newPickDetails.Add(newPickDetail);
                    }

                    // Stops once every record is handed out or a non-last line is filled;
                    // otherwise the same line takes the next record.
                    if (allocatedCursor == pickDetails.Count) break;
                    else if (linkDetail != lastSummaryOrderDetail && remainNoAllocateQty <= thisAllocateQty) break;
                }

                // Once the records run out, the remaining lines are left unchanged.
                if (allocatedCursor == pickDetails.Count) break;
            }

            //保存新增拆分的分配明细
            unitOfWorkWrap.Insert(newPickDetails);
        }

        /// <summary>
        /// 复位订单明细汇总之前的数量，2022-03-05 每次处理结束后都要进行处理
        /// </summary>
        /// <param name="orderDetail"></param>
        public void ResetBeforeAllocateQty(shipping_order_detail orderDetail)
        {
            var summaryData = this.GetAllocateSkuSummaryByCustomerData(orderDetail);
            // Details that are not summary lines are left as they are.
            if (summaryData == null) return;
            ResetBeforeAllocateQty(summaryData);
        }

        static void ResetBeforeAllocateQty(AllocateSkuSummaryByCustomerData summaryData)
        {
            // Puts back the first line's own quantities saved by Init(repo, ...).
            summaryData.SummaryOrderDetail.ORDER_QTY = summaryData.OrderQty;
            summaryData.SummaryOrderDetail.ALLOCATED_QTY = summaryData.AllocatedQty;
            summaryData.SummaryOrderDetail.PICKED_QTY = summaryData.PickedQty;
            summaryData.SummaryOrderDetail.SHIPPED_QTY = summaryData.ShippedQty;
        }

        /// <summary>
        /// Returns the input without the non-first lines of every group, so that allocation sees
        /// only summary lines. Throws if Init(repo, ...) never ran.
        /// </summary>
        public shipping_order_detail[] GetCanAllocateDetails(shipping_order_detail[] orderDetails)
        {
            //未设置则直接返回原始决定
            if (this.summaryDetails.Count == 0)
                return orderDetails;

            //汇总订单第一笔之外的明细
            var skipDetails = this.summaryDetails.SelectMany(n => n.Value.OtherOrderDetails).ToArray();
            if (skipDetails.Length == 0)
                return orderDetails;

            var retDetails = orderDetails.ToList();
            retDetails.RemoveAll(skipDetails);
            return retDetails.ToArray();
        }

        /// <summary>
        /// Holds one group: its summary line, all members in grouping order, the members other than
        /// the first, and the first line's own quantities.
        /// </summary>
        class AllocateSkuSummaryByCustomerData
        {
            public shipping_order_detail SummaryOrderDetail { get; set; }
            public List<shipping_order_detail> OrderDetails { get; set; }
            public List<shipping_order_detail> OtherOrderDetails { get; set; }
            /// <summary>
            /// The group's summed order quantity at Init time.
            /// </summary>
            public Decimal OrgTotalOrderQty { get; set; }
            public Decimal OrderQty { get; set; }
            public Decimal AllocatedQty { get; set; }
            public Decimal PickedQty { get; set; }
            public Decimal ShippedQty { get; set; }
        }

        public AllocateSkuSummaryByCustomerProcessor()
        {

        }
    }
}
