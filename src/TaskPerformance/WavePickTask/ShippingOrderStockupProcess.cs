/*
 * Undoes the shipping-order stockup behind wave pick task lines. The constructor groups the lines
 * by shipping order and collects each order's STOCKUP_LINE_IDs in processDataIds. Cancel prepares
 * the StockupProcessor once with default options. For each order it then registers the order in
 * relatedData, lets the processor build its data from the order and line ids, and cancels.
 * CancelTask then runs one batch update per order. Each update sets IS_GENERATED_TASK to "N" on
 * the shipping_stockup_detail rows with that SHIPPING_ORDER_ID and those LINE_IDs.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.CustomerLocConverge;
using SCM.WMS7.Service.RulesFlow;
using SCM.WMS7.Model.Models;
using StockupProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.StockupProcessor;

namespace SCM.WMS7.Service.TaskPerformance.WavePickTask
{
    public class ShippingOrderStockupProcess : WavePickTaskRelatedOrderProcess
    {
        public StockupProcessor stockupProcessor;

        public ShippingOrderStockupProcess(Quantum.Framework.IWmsWorkContext unity, List<wave_pick_task_detail> details) : base(unity)
        {
            stockupProcessor = unity.Resolve<StockupProcessor>();
            processDataIds = GenerateOrderIdInfos(details);
        }

        public override void Cancel()
        {
            if (StringHelper.IsEmpty(processDataIds))
                return;

            //拖底回滚没有校验波次任务重复生成，因为预拣明细允许重复生成
            stockupProcessor.Prepare(new ShippingOrderOptions());
            // These settings are applied once, before the loop, and hold for every order the
            // processor cancels.
            stockupProcessor.IsUsedNewUpdateOrder = true;
            foreach (var orderIdInfo in processDataIds)
            {
                // The order is registered before SetRelatedData and GenerateProcessData, so the
                // processor builds its data for the current order.
                relatedData.Register(orderIdInfo.OrderId);
                stockupProcessor.SetRelatedData(relatedData);
                // Unlike the pre-allocate path, the processor builds the cancel data itself from
                // the order id and the collected line ids.
                var processData = stockupProcessor.GenerateProcessData(orderIdInfo.OrderId, orderIdInfo.LineIds);
                stockupProcessor.SetProcessData(processData);
                stockupProcessor.Cancel(orderIdInfo.OrderId);
            }
        }

        public override void CancelTask()
        {
            if (StringHelper.IsEmpty(processDataIds))
            {
                return;
            }
            foreach (var orderIdInfo in processDataIds)
            {
                // Each order gets its own query, because the same line id can belong to different
                // orders. The id pair keeps the rows apart.
                var query = new QueryModel();
                query.Items.Add(new ConditionItem
                {
                    Field = "SHIPPING_ORDER_ID",
                    Method = QueryMethod.Equal,
                    Value = orderIdInfo.OrderId
                });
                query.Items.Add(new ConditionItem
                {
                    Field = "LINE_ID",
                    Method = QueryMethod.In,
                    Value = orderIdInfo.LineIds
                });
                unitOfWorkWrap.BatchUpdate<shipping_stockup_detail>(query, X => new shipping_stockup_detail { IS_GENERATED_TASK = "N" });
            }
        }
        /// <summary>
        /// Lines (A, 1), (A, 3) and (B, 1) become [{A, [1, 3]}, {B, [1]}]. A null STOCKUP_LINE_ID
        /// turns into the type's default value.
        /// </summary>
        private List<OrderIdInfo> GenerateOrderIdInfos(List<wave_pick_task_detail> details)
        {
            return details.Select(s => new { s.SHIPPING_ORDER_ID, s.STOCKUP_LINE_ID })
                .GroupBy(g => g.SHIPPING_ORDER_ID)
                .Select(s => new OrderIdInfo()
                {
                    OrderId = s.Key,
                    LineIds = s.Select(a => a.STOCKUP_LINE_ID.GetValueOrDefault()).ToList()
                }).ToList();
        }
    }
}
