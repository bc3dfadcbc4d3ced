/*
 * Caps how much of each BOM component line of one shipping order may be allocated, so that only
 * whole sets are allocated. For each order, Init clears the state and AddInvs collects each line
 * with its candidate inventory. Process then computes the caps and checks them against the rule's
 * short-handling method. GetProcessQty turns a line's remaining quantity into what it may still
 * allocate. The rule comes from the BomAllocateProcessor given to SetBomAllocateProcessor, which
 * must be set before Process reads its RuleDetail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Outbound.OrderGenerateData;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.Outbound.OrderPreProcessor
{
    /// <summary>
    /// BOM齐套分配库存预处理器
    /// </summary>
    public partial class BomAllocateInvProcessor : IOrderAllocateInvPreProcessor, IOrderPreProcessor, IOrderGenerateData
    {
        private IWmsWorkContext iocContext;
        private string orderId;
        private BomAllocateProcessor bomAllocateProcessor;
        /// <summary>
        /// Candidate inventory and order line per LINE_ID, for the order named by orderId only.
        /// </summary>
        private Dictionary<decimal, List<vinventory>> detailInvs;
        private Dictionary<decimal, shipping_order_detail> details;
        private CrudRepositoryBase repo;
        /// <summary>
        /// Null until Process computes it; while it is null, nothing is capped.
        /// </summary>
        private Dictionary<shipping_order_detail, decimal> allocateData;
        public bool IsAllowThread => false;

        public BomAllocateInvProcessor(IWmsWorkContext iocContext)
        {
            this.iocContext = iocContext;
        }

        public void SetBomAllocateProcessor(BomAllocateProcessor bomAllocateProcessor)
        {
            this.bomAllocateProcessor = bomAllocateProcessor;
        }
        
        public void SetIWmsWorkContext(IWmsWorkContext iocContext)
        {
            this.iocContext = iocContext;
            this.repo = null;
        }
        
        /// <summary>
        /// 每个订单独立配货，需要初始化Reset操作
        /// </summary>
        /// <param name="orderId"></param>
        public void Init(string orderId)
        {
            // Init must run before AddInvs, since it creates the dictionaries AddInvs fills and
            // sets the order ID that lines are matched against.
            this.orderId = orderId;
            Reset();
        }

        /// <summary>
        /// 每个订单独立配货，需要初始化Reset操作
        /// </summary>
        private void Reset()
        {
            detailInvs = new Dictionary<decimal, List<vinventory>>();
            details = new Dictionary<decimal, shipping_order_detail>();
            allocateData = null;
        }

        public void AddInvs(shipping_order_detail detail, List<vinventory> invs)
        {
            // Lines of another order are ignored, and a repeated LINE_ID keeps the inventory list
            // first given for it.
            if (detail.SHIPPING_ORDER_ID != orderId || detailInvs.ContainsKey(detail.LINE_ID)) return;
            detailInvs.Add(detail.LINE_ID, invs);
            details.Add(detail.LINE_ID, detail);
        }

        public void Process()
        {
            if (bomAllocateProcessor.RuleDetail == null)
            {
                // With no rule detail, allocateData stays null, so GetProcessQty passes every
                // quantity through unchanged.
                return;
            }

            allocateData = CalcBomAllocateData();
            CheckValidationRule(allocateData);
        }

        /// <summary>
        /// The quantity each order line (the line objects handed to AddInvs) may allocate for complete BOM sets: the
        /// sets the lines can make together, the least over the component lines (BOM_QTY, set by BomAllocateProcessor)
        /// of the whole sets its allocatable quantity (GetOrderQty) gives, times the line's BOM_QTY. A line that is not
        /// a component (no BOM_QTY) is not capped. Example: BOM_QTY 2 and 3, allocatable 8 and 9 give 3 sets: 6 and 9.
        /// </summary>
        private Dictionary<shipping_order_detail, decimal> CalcBomAllocateData()
        {
            var componentLines = details.Values.Where(n => n.BOM_QTY > 0).ToList();
            var result = new Dictionary<shipping_order_detail, decimal>();
            if (componentLines.Count == 0)
            {
                return result;
            }
            var sets = componentLines.Min(n => Math.Floor(GetOrderQty(n) / n.BOM_QTY));
            foreach (var line in componentLines)
            {
                result.Add(line, sets * line.BOM_QTY);
            }
            return result;
        }

        private void CheckValidationRule(Dictionary<shipping_order_detail, decimal> allocateData)
        {
            if (bomAllocateProcessor.RuleDetail.SHORT_HANDLING_METHOD == ShortHandlingMethod.KingDeeStockOrNoStock.OrdinalCode())
            {
                // Only component lines are in allocateData, so other lines are never reported; a
                // line whose ORDER_QTY is null never compares as short.
                var skuIds = allocateData.Where(n => n.Value < n.Key.ORDER_QTY).Select(n => n.Key.SKU_ID).Distinct().ToList();
                if (skuIds.Count > 0)
                {
                    throw new BusinessException(string.Format(
                        C.R("{0}[{1}]{2}[{3}]缺料不能齐套分配"),
                        C.R("SHIPPING_ORDER_ID"),orderId,C.R("SKU_ID"),skuIds.Plain()));
                }
            }
        }


        /// <summary>
        /// 计算货品可以分配数量：小于等于库存可分配数量和订单数量的较小值
        /// </summary>
        /// <param name="orderDetail"></param>
        /// <returns></returns>
        private decimal GetOrderQty(shipping_order_detail orderDetail)
        {
            // Example: inventories with 5 and 4 available and an order of 8 give min(9, 8) = 8; a
            // line without inventory gives 0, and a null available or order quantity counts as 0.
            return Math.Min(
                detailInvs.ContainsKey(orderDetail.LINE_ID)
                    ? detailInvs[orderDetail.LINE_ID].Sum(n => n.AVAILABLE_QTY.GetValueOrDefault())
                    : 0,
                orderDetail.ORDER_QTY.GetValueOrDefault());
        }

        public decimal GetProcessQty(shipping_order_detail detail, decimal surplusQty)
        {
            if (allocateData == null)
            {
                return surplusQty;
            }
            // Lines that are not BOM components are not capped.
            if (!allocateData.ContainsKey(detail))
            {
                return surplusQty;
            }

            // The cap minus what is already allocated, taken as ORDER_QTY minus surplusQty.
            // Example: with a cap of 6 and an order of 9, a surplus of 9 returns 6, and after 4
            // are allocated (surplus 5) it returns 2.
            return allocateData[detail] - (detail.ORDER_QTY.Value - surplusQty);
        }
    }
}
