/*
 * Extends the basic wave-pick strategy with the calculator task-info builder, customer-ordered
 * waiting lists and shortage marking. When distribution is by customer, each SKU's waiting list is
 * reordered by the customers' positions in the sort returned by the road order service. After the
 * base flow, ProcessOtherInfo uses the uncompleted shipping details to fill the two dictionary
 * fields in InitData. It then loads the matching shipping_detail_udf rows, stamps each with the
 * shortage text and summed quantity, and saves them through repo.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo.CalculatorTaskInfoBuilder;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy
{
    public class CreateWavePickTaskStereoscopicStrategy : CreateWavePickTaskBasicStrategy
    {
        /// <summary>
        /// Maps each shipping order id to the line ids that have uncompleted quantity; InitData
        /// fills it and the query loop reads it.
        /// </summary>
        protected Dictionary<string, List<decimal>> orderLineIds;
        /// <summary>
        /// Holds the summed uncompleted quantity per "orderId|lineId" key, for example "A|1".
        /// </summary>
        protected Dictionary<string, decimal> lineOutOfStockQty;
        public CreateWavePickTaskStereoscopicStrategy(IWmsWorkContext unity) : base(unity)
        {
            orderLineIds = new Dictionary<string, List<decimal>>();
            lineOutOfStockQty = new Dictionary<string, decimal>();
        }

        protected override ICalculatorTaskInfoBuilder GetBuilder()
        {
            return new CalculatorPickTaskInfoBuilder();
        }

        protected override Dictionary<string, List<WavePickTaskWaitingList>> GetWaitingListGroupBySku()
        {
            var skuGroup = base.GetWaitingListGroupBySku();
            //按客户在线路中的顺序排序
            if (this.IsDistributionByCustomer)
            {
                var shippingOrderService = this.ResolveService<IRoadOrderManageService>();
                shippingOrderService.Init(Quantum.FrameWorkCore.BaseClass.Enum.Template.LU_SHUN);
                // Only non-empty customer ids are ranked, and each id appears once, so the
                // ToDictionary below cannot hit a duplicate key.
                var shippingOrderSort = skuGroup.SelectMany(n => n.Value).Where(n => !string.IsNullOrEmpty(n.CUSTOMER_ID)).Select(n => n.CUSTOMER_ID).Distinct().ToList();
                shippingOrderSort = shippingOrderService.Sort(shippingOrderSort);
                var index = 1;
                // Ranks start at 1: customers sorted as [C2, C1] map to C2→1 and C1→2.
                var customerIdSort = shippingOrderSort.ToDictionary(n => n, n => index++);
                foreach (var sku in skuGroup)
                {
                    var tempInfo = sku.Value.Sort("CUSTOMER_ID", customerIdSort).ToList();
                    // The list is cleared and refilled, not replaced, so the same list object in
                    // skuGroup ends up holding the new order.
                    sku.Value.Clear();
                    sku.Value.AddRange(tempInfo);
                }
            }
            return skuGroup;
        }

        protected override void ProcessOtherInfo()
        {
            MarkUnCompletedShippingDetail();
        }

        private void MarkUnCompletedShippingDetail()
        {
            // With nothing uncompleted, no query runs and no rows are updated.
            if (unCompeltedShippingOrderDetails == null || !unCompeltedShippingOrderDetails.Any())
            {
                return;
            }
            InitData();

            var queryModel = new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel();
            foreach (var item in orderLineIds)
            {
                queryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
                {
                    Field = nameof(shipping_detail_udf.SHIPPING_ORDER_ID),
                    Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.EQUAL,
                    Value = item.Key,
                    OrGroup = $"X,{item.Key}"
                });
                queryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
                {
                    Field = nameof(shipping_detail_udf.LINE_ID),
                    Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.IN,
                    Value = item.Value.ToArray(),
                    OrGroup = $"X,{item.Key}"
                });
            }
            var allOrders = repo.GetQueryableByQuery<shipping_detail_udf>(n => true, false).Where(queryModel, "").ToList();
            var log = new Quantum.FrameWorkCore.BaseClass.Service.BaseService();
            var key = string.Empty;
            foreach (var detail in allOrders)
            {
                detail.SOD_UDF21 = "缺货";
                // Builds the same key format as InitData, so the quantity lookup can match.
                key = $"{detail.SHIPPING_ORDER_ID}|{detail.LINE_ID}";
                // SOD_UDF22 is only set when the row's key was recorded; otherwise it keeps its
                // current value.
                if (lineOutOfStockQty.ContainsKey(key))
                {
                    detail.SOD_UDF22 = lineOutOfStockQty[key].ToString();
                }
                // Fills the model's standard data fields before the update is queued.
                log.AutoFillModelData(detail);
                repo.Update(detail);
            }
        }

        private void InitData()
        {
            foreach (var item in unCompeltedShippingOrderDetails)
            {
                if (!orderLineIds.ContainsKey(item.Key.SHIPPING_ORDER_ID))
                {
                    orderLineIds.Add(item.Key.SHIPPING_ORDER_ID, new List<decimal>() { item.Key.LINE_ID });
                }
                else
                {
                    orderLineIds[item.Key.SHIPPING_ORDER_ID].Add(item.Key.LINE_ID);
                }
                // Repeated order and line pairs are summed here: quantities 3 and 2 for A|1 give
                // 5.
                var key = $"{item.Key.SHIPPING_ORDER_ID}|{item.Key.LINE_ID}";
                if (!lineOutOfStockQty.ContainsKey(key))
                {
                    lineOutOfStockQty.Add(key, item.Value);
                }
                else
                {
                    lineOutOfStockQty[key] += item.Value;
                }
            }
        }
    }
}
