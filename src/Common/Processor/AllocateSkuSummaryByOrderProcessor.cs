/*
 * Collapses several shipping order lines into one summary line per order, owner, SKU and lot
 * attribute set, so that allocation works on that single line. It only applies to orders whose
 * IS_SKU_SUMMARY_ALLOCATE flag is "Y". A processor holds a map from each summary line to what was
 * captured about it before the split, including its original quantities and the lines it hides. A
 * second processor can be built from the first against another repository, and reset or
 * recalculate the summary line after the split. The map must be assigned before the lookup methods
 * run.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Utils;
using Quantum.FrameWorkCore.Utils.EFEx;
using Quantum.Framework;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor
{
    /// <summary>
    /// 订单分播的指令过程封装-Sku的分播处理
    /// </summary>
    public partial class AllocateSkuSummaryByOrderProcessor
    {
        /// <summary>
        /// 汇总明细
        /// </summary>
        private Dictionary<shipping_order_detail, AllocateSkuSummaryByOrderData> summaryDetails;
        /// <summary>
        /// This set is filled the first time IsSummaryOtherDetail runs and is never rebuilt, so
        /// later changes to summaryDetails do not reach it.
        /// </summary>
        private HashSet<shipping_order_detail> summaryOtherDetails;

        /// <summary>
        /// summaryDetails stays null here, and it must be assigned before any lookup method is
        /// used.
        /// </summary>
        public AllocateSkuSummaryByOrderProcessor()
        {
        }

        public IEnumerable<shipping_order_detail> OrderDetails { get; private set; }

        /// <summary>
        /// 是否有效的数据
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        public bool IsValid(shipping_order order)
        {
            // The check is exact and case-sensitive: null, "y" and "N" all return false.
            return order.IS_SKU_SUMMARY_ALLOCATE == "Y";
        }

        /// <summary>
        /// 从其他数据库上下文中初始化分配前的数据
        /// </summary>
        /// <param name="beforeProcess"></param>
        /// <param name="repo"></param>
        /// <param name="orderDetail"></param>
        public void InitByOtherDBContent(AllocateSkuSummaryByOrderProcessor beforeProcess, CrudRepositoryBase repo, shipping_order_detail orderDetail)
        {
            // The map is cleared before the lookup, so if the other processor knows nothing about
            // this line, this instance ends up with no summaries and GetCanAllocateDetails returns
            // its input unchanged.
            this.summaryDetails = new Dictionary<shipping_order_detail, AllocateSkuSummaryByOrderData>();
            // The line is looked up in the other processor's map using the dictionary's own key
            // comparison on the entity.
            var order = beforeProcess.GetAllocateSkuSummaryByOrderData(orderDetail);
            if (order == null)
            {
                return;
            }
            var orderId = order.SummaryOrderDetail.SHIPPING_ORDER_ID;
            var lineIds = order.OrderDetails.Select(n => n.LINE_ID).ToArray();
            // The same order lines are fetched again through this repository, so Init works on
            // entities from this context rather than from the earlier one.
            var details = repo.GetByQuery<shipping_order_detail>(n => n.SHIPPING_ORDER_ID == orderId && lineIds.Contains(n.LINE_ID));
            this.Init(repo, details);
        }

        /// <summary>
        /// 获取可分配的明细-分配指令需要这些详情的明细，此处不需要其可用量
        /// </summary>
        /// <param name="orderDetails"></param>
        /// <returns></returns>
        public Dictionary<shipping_order_detail, List<shipping_order_detail>> GetCanAllocateDetails(CrudRepositoryBase repo,
            IEnumerable<shipping_order_detail> orderDetails, IEnumerable<shipping_detail_lot> orderDetailLots)
        {
            if (orderDetails == null || orderDetails.Count() == 0)
            {
                return new Dictionary<shipping_order_detail, List<shipping_order_detail>>();
            }

            // When no lots are supplied, the lots for every order in orderDetails are loaded.
            if (orderDetailLots == null)
            {
                var orderIds = orderDetails.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToArray();
                orderDetailLots = repo.GetByQuery<shipping_detail_lot>(n => orderIds.Contains(n.SHIPPING_ORDER_ID));
            }

            // 获取批次的属性列表
            var lotKeys = typeof(LotAttributeDTO).GetProperties().Select(n => n.Name).ToArray();
            // ToDictionary throws if two lots share the same order id and line id.
            var lotMap = orderDetailLots.ToDictionary(n => CommonMethod.GenerateUniqueKey(n.SHIPPING_ORDER_ID, n.LINE_ID.ToString()), n => n);
            return orderDetails.GroupBy(n =>
            {
                // The indexer throws if a detail has no matching lot, so every detail needs
                // exactly one lot row.
                var lot = lotMap[CommonMethod.GenerateUniqueKey(n.SHIPPING_ORDER_ID, n.LINE_ID.ToString())];
                return new
                {
                    n.SHIPPING_ORDER_ID,
                    OwnerId = n.SKU_OWNER_ID ?? n.OWNER_ID,
                    n.SKU_ID,
                    LotKeys = CommonMethod.GenerateUniqueKey(lot, lotKeys)
                };
            })
                .ToDictionary(n => n.First(), n => n.ToList());//取第一个为订单汇总行
        }

        /// <summary>
        /// 获取分播前的数据信息
        /// </summary>
        /// <param name="orderDetail"></param>
        /// <returns></returns>
        private AllocateSkuSummaryByOrderData GetAllocateSkuSummaryByOrderData(shipping_order_detail orderDetail)
        {
            // Returns null for any line that is not a summary line, so callers use null to mean
            // nothing to restore.
            if (!IsSummaryDetail(orderDetail))
            {
                return null;
            }
            return this.summaryDetails[orderDetail];
        }

        /// <summary>
        /// 是否汇总明细
        /// </summary>
        /// <param name="orderDetail"></param>
        /// <returns></returns>
        public bool IsSummaryDetail(shipping_order_detail orderDetail)
        {
            return this.summaryDetails.ContainsKey(orderDetail);
        }

        /// <summary>
        /// 是否汇总的其他明细
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public bool IsSummaryOtherDetail(shipping_order_detail item)
        {
            if (this.summaryOtherDetails == null)
            {
                this.summaryOtherDetails = new HashSet<shipping_order_detail>(this.summaryDetails.SelectMany(n => n.Value.OtherOrderDetails));
            }
            return this.summaryOtherDetails.Contains(item);
        }

        /// <summary>
        /// 重新计算分播指令的数据信息
        /// </summary>
        /// <param name="beforeProcess">分配前的数据</param>
        /// <param name="unity"></param>
        /// <param name="unitOfWorkWrap"></param>
        /// <param name="orderDetail">分播时，变更过的数据</param>
        public void ReCalcAllocateData(AllocateSkuSummaryByOrderProcessor beforeProcess, IWmsWorkContext unity, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap,
            shipping_order_detail orderDetail)
        {
            // 订单汇总行与订单明细相等时，表示且仅表示一次性分配时, 重新设置值
            if (this.summaryDetails.Count == 1)
            {
                var item = this.summaryDetails.Keys.First();
                if (item.SHIPPING_ORDER_ID == orderDetail.SHIPPING_ORDER_ID && item.LINE_ID == orderDetail.LINE_ID)
                {
                    //恢复先前的
                    ResetBeforeAllocateQty(beforeProcess.summaryDetails[orderDetail]);
                    this.ReCalcAllocateData(unity, unitOfWorkWrap, item);
                }
            }
        }

        /// <summary>
        /// 重置，忽略分播的相关的数量，汇总到订单明细行
        /// </summary>
        /// <param name="orderDetail"></param>
        public void ResetBeforeAllocateQty(shipping_order_detail orderDetail)
        {
            // Does nothing for lines that are not summary lines.
            var item = GetAllocateSkuSummaryByOrderData(orderDetail);
            if (item == null)
            {
                return;
            }

            // 重新设置数量
            ResetBeforeAllocateQty(item);
        }

        /// <summary>
        /// 重置，忽略分播的相关的数量，汇总到订单明细行
        /// </summary>
        /// <param name="summaryData"></param>
        /// <param name="crud"></param>
        private static void ResetBeforeAllocateQty(AllocateSkuSummaryByOrderData summaryData, CrudRepositoryBase crud = null)
        {
            // When a repository is passed, the entity is reloaded first so the restored values
            // overwrite fresh state. The shown callers pass none.
            crud?.Reload(summaryData.SummaryOrderDetail);

            // Only these four quantities are written back; OrgTotalOrderQty is not used here.
            summaryData.SummaryOrderDetail.ORDER_QTY = summaryData.OrderQty;
            summaryData.SummaryOrderDetail.ALLOCATED_QTY = summaryData.AllocatedQty;
            summaryData.SummaryOrderDetail.PICKED_QTY = summaryData.PickedQty;
            summaryData.SummaryOrderDetail.SHIPPED_QTY = summaryData.ShippedQty;
        }

        /// <summary>
        /// 分配时，获取可分配的订单行
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="orderDetails"></param>
        /// <returns></returns>
        public shipping_order_detail[] GetCanAllocateDetails(string orderId, shipping_order_detail[] orderDetails)
        {
            // With no summaries, the same array instance is returned.
            if (this.summaryDetails.Count == 0)
            {
                return orderDetails;
            }
            var hides = this.summaryDetails.Where(n => n.Key.SHIPPING_ORDER_ID == orderId).SelectMany(n => n.Value.OtherOrderDetails).ToArray();
            if (hides.Length == 0)
            {
                return orderDetails;
            }
            var result = orderDetails.ToList();
            // Works on a copy, so the caller's array is not changed.
            result.RemoveAll(hides);
            return result.ToArray();
        }

        /// <summary>
        /// 分播前的汇总信息
        /// </summary>
        private class AllocateSkuSummaryByOrderData
        {
            /// <summary>
            /// 订单汇总行
            /// </summary>
            public shipping_order_detail SummaryOrderDetail { get; set; }

            /// <summary>
            /// 分播指令生成时重新计算的数量-订单明细相关字段
            /// </summary>
            public List<shipping_order_detail> OrderDetails { get; set; }

            /// <summary>
            /// 其他明细行
            /// </summary>
            public List<shipping_order_detail> OtherOrderDetails { get; set; }

            /// <summary>
            /// 原始的订单总数量
            /// </summary>
            public decimal OrgTotalOrderQty { get; set; }

            /// <summary>
            /// Written back into ORDER_QTY by ResetBeforeAllocateQty. It is kept apart from
            /// OrgTotalOrderQty.
            /// </summary>
            public decimal OrderQty { get; set; }

            /// <summary>
            /// 原始分配数量
            /// </summary>
            public decimal AllocatedQty { get; set; }

            /// <summary>
            /// 原始拣货数量
            /// </summary>
            public decimal PickedQty { get; set; }

            /// <summary>
            /// 原始发货数量
            /// </summary>
            public decimal ShippedQty { get; set; }
        }
    }
}
