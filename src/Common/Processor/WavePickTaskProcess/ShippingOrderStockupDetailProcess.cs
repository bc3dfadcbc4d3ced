/*
 * Handles stock-up lines for task generation, where a line is identified by its shipping order id
 * together with its stock-up line id. FilterDetails builds a combined key for each line and drops
 * lines whose key already appears in wave_pick_task_detail. SetCreateTasked groups the lines by
 * order and sets IS_GENERATED_TASK to "Y" on the matching shipping_stockup_detail rows, with one
 * update per order.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.WavePickTaskProcess
{
    /// <summary>
    /// 任务明细 数据处理
    /// </summary>
    public class ShippingOrderStockupDetailProcess : DetailProcessBase
    {
        public ShippingOrderStockupDetailProcess(IWmsWorkContext unity) : base(unity)
        {
        }

        public override List<WavePickTaskReturn> FilterDetails(List<WavePickTaskReturn> details)
        {
            // The key pairs the order id with the stock-up line id. On the stored task lines,
            // STOCKUP_LINE_ID goes through ToString before its key is built.
            var keys = details.Select(x => CommonMethod.GenerateUniqueKey(x.SHIPPING_ORDER_ID, x.STOCKUP_LINE_ID)).ToList();
            List<string> existKeys = unitOfWork.GetByQuery<wave_pick_task_detail>(x => keys.Contains(CommonMethod.GenerateUniqueKey(x.SHIPPING_ORDER_ID, x.STOCKUP_LINE_ID.ToString())), null).Select(x => CommonMethod.GenerateUniqueKey(x.SHIPPING_ORDER_ID, x.STOCKUP_LINE_ID.ToString())).ToList();
            // When no keys match, the incoming list is returned as it is.
            if (existKeys.Any())
            {
                details = details.Where(x => !existKeys.Contains(CommonMethod.GenerateUniqueKey(x.SHIPPING_ORDER_ID, x.STOCKUP_LINE_ID))).ToList();
            }
            return details;
        }

        public override void SetCreateTasked(List<WavePickTaskReturn> details)
        {
            // For example, lines (S1,1), (S1,2) and (S2,5) give S1 mapped to [1,2] and S2 mapped
            // to [5], so two updates run.
            var dict = details.GroupBy(x => x.SHIPPING_ORDER_ID).ToDictionary(x => x.Key, x => x.Select(n => n.STOCKUP_LINE_ID).ToList());
            foreach (var item in dict)
            {
                //创建任务的备货单不能再次生成任务
                var queryModel = new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel();
                queryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
                {
                    Field = "SHIPPING_ORDER_ID",
                    Value = item.Key
                });
                // The order condition limits this LINE_ID IN match to rows of that order.
                queryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
                {
                    Field = "LINE_ID",
                    Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.In,
                    Value = item.Value
                });

                var isGeneratedTask = "Y";
                // Line ids are not batched here; each order's whole list goes into a single IN
                // condition.
                unitOfWork.BatchUpdate<shipping_stockup_detail>(queryModel, x => new shipping_stockup_detail
                {
                    IS_GENERATED_TASK = isGeneratedTask
                });
            }
        }
    }
}
