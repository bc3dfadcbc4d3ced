/*
 * Links summary order details to the order details merged into them, and overwrites a summary
 * detail's quantities from that link. Init loads the summed quantities of the merged details onto
 * a summary detail. ResetTotalQty and ResetBeforeAllocateQty put back the quantities stored in
 * each record's OrderQty, AllocatedQty, PickedQty and ShippedQty. GetCanAllocateDetails drops the
 * details folded into a summary so they do not take part in allocation. All lookups go through the
 * summaryDetails dictionary.
 */
using SCM.WMS7.Contract.Common;
using SCM.WMS7.Contract.Common.Allocation;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor
{
    /// <summary>
    /// 同客户订单 Sku 按批号汇总分配处理器
    /// </summary>
    public class AllocateSkuSummaryByCustomerProcessor
    {
        /// <summary>
        /// Keyed by the summary order detail itself, so lookups rely on the default key comparison
        /// of shipping_order_detail. Callers must pass that same detail to Init, IsSummaryDetail
        /// and ResetBeforeAllocateQty.
        /// </summary>
        private Dictionary<shipping_order_detail, AllocateSkuSummaryByCustomerData> summaryDetails;
        private HashSet<shipping_order_detail> summaryOtherDetails;

        public AllocateSkuSummaryByCustomerProcessor()
        {

        }

        /// <summary>
        /// 订单批次集合
        /// </summary>
        public IEnumerable<shipping_order_detail> OrderDetails { get; private set; }

        /// <summary>
        /// Restores every summary detail in the dictionary to its stored quantities, and does
        /// nothing while the dictionary is null or empty.
        /// </summary>
        public void ResetTotalQty()
        {
            if (summaryDetails == null || !summaryDetails.Any())
            {
                return;
            }
            foreach (var summaryGroupDetail in summaryDetails.Keys)
            {
                ResetBeforeAllocateQty(summaryDetails[summaryGroupDetail]);
            }
        }

        /// <summary>
        /// 分配处理初始化处理
        /// </summary>
        /// <param name="orderDetail"></param>
        public void Init(shipping_order_detail orderDetail)
        {
            if (summaryDetails == null || !summaryDetails.Any())
            {
                return;
            }
            // Details that are not summary keys keep their own quantities.
            if (!IsSummaryDetail(orderDetail))
            {
                return;
            }
            AllocateSkuSummaryByCustomerData summaryData = summaryDetails[orderDetail];
            // Overwrites the detail with totals over all details in its record, so ORDER_QTY
            // values of 5 and 3 give 8. The same sums are taken for allocated, picked and shipped
            // quantities.
            orderDetail.ORDER_QTY = summaryData.OrderDetails.Sum(n => n.ORDER_QTY);
            orderDetail.ALLOCATED_QTY = summaryData.OrderDetails.Sum(n => n.ALLOCATED_QTY);
            orderDetail.PICKED_QTY = summaryData.OrderDetails.Sum(n => n.PICKED_QTY);
            orderDetail.SHIPPED_QTY = summaryData.OrderDetails.Sum(n => n.SHIPPED_QTY);
        }

        /// <summary>
        /// Returns null instead of throwing when the detail is not a key, which lets the public
        /// reset skip plain details.
        /// </summary>
        private AllocateSkuSummaryByCustomerData GetAllocateSkuSummaryByCustomerData(shipping_order_detail orderDetail)
        {
            if (!IsSummaryDetail(orderDetail))
            {
                return null;
            }
            return summaryDetails[orderDetail];
        }

        /// <summary>
        /// 是否是汇总到1条记录的保留性订单批次
        /// </summary>
        /// <param name="orderDetail">订单批次</param>
        /// <returns>参与计算的记录有多余1条:true; 否则:false</returns>
        public bool IsSummaryDetail(shipping_order_detail orderDetail)
        {
            // Only keys count, so a detail listed in a record's OrderDetails or OtherOrderDetails
            // returns false. Unlike Init there is no null check here, so the dictionary must exist
            // before this is called.
            return summaryDetails.ContainsKey(orderDetail);
        }

        /// <summary>
        /// 重置分配之前的数量
        /// </summary>
        /// <param name="orderDetail"></param>
        public void ResetBeforeAllocateQty(shipping_order_detail orderDetail)
        {
            AllocateSkuSummaryByCustomerData summaryData = GetAllocateSkuSummaryByCustomerData(orderDetail);
            if (summaryData == null)
            {
                return;
            }
            ResetBeforeAllocateQty(summaryData);
        }

        /// <summary>
        /// 重置分配之前的数量
        /// </summary>
        /// <param name="summaryData"></param>
        private static void ResetBeforeAllocateQty(AllocateSkuSummaryByCustomerData summaryData)
        {
            // Writes the record's stored quantities back onto SummaryOrderDetail. OrgTotalOrderQty
            // is left untouched.
            summaryData.SummaryOrderDetail.ORDER_QTY = summaryData.OrderQty;
            summaryData.SummaryOrderDetail.ALLOCATED_QTY = summaryData.AllocatedQty;
            summaryData.SummaryOrderDetail.PICKED_QTY = summaryData.PickedQty;
            summaryData.SummaryOrderDetail.SHIPPED_QTY = summaryData.ShippedQty;
        }

        /// <summary>
        /// 可参与分配的订单批次
        /// </summary>
        /// <remarks>去除已汇总到保留性订单批次的其余订单批次</remarks>
        /// <param name="orderDetails"></param>
        /// <returns></returns>
        public shipping_order_detail[] GetCanAllocateDetails(shipping_order_detail[] orderDetails)
        {
            // With no summaries, every detail can be allocated, so the input array itself is
            // returned rather than a copy.
            if (this.summaryDetails.Count == 0)
            {
                return orderDetails;
            }
            // Gathers the details folded into summaries across all records; these are the ones
            // kept out of allocation.
            var unusedDetails = this.summaryDetails.SelectMany(n => n.Value.OtherOrderDetails).ToArray();
            if (unusedDetails.Length == 0)
            {
                return orderDetails;
            }
            // Works on a list copy so the caller's array stays unchanged, and the result is a new
            // array.
            var list = orderDetails.ToList();
            list.RemoveAll(unusedDetails);
            return list.ToArray();
        }

        /// <summary>
        /// 订单汇总分配信息
        /// </summary>
        private class AllocateSkuSummaryByCustomerData
        {
            /// <summary>
            /// 汇总的订单记录
            /// </summary>
            public shipping_order_detail SummaryOrderDetail { get; set; }

            /// <summary>
            /// 订单批次集合
            /// </summary>
            public List<shipping_order_detail> OrderDetails { get; set; }

            /// <summary>
            /// 其余订单批次集合
            /// </summary>
            public List<shipping_order_detail> OtherOrderDetails { get; set; }

            /// <summary>
            /// 订单总数(不会重置)
            /// </summary>
            public decimal OrgTotalOrderQty { get; set; }

            /// <summary>
            /// 订单总数
            /// </summary>
            public decimal OrderQty { get; set; }

            /// <summary>
            /// 已分配数量
            /// </summary>
            public decimal AllocatedQty { get; set; }

            /// <summary>
            /// 已拣货数量
            /// </summary>
            public decimal PickedQty { get; set; }

            /// <summary>
            /// 已出库数量
            /// </summary>
            public decimal ShippedQty { get; set; }
        }
    }
}
