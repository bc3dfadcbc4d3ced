/*
 * Allocates one SKU's stock row by row, oldest product date first, filling order lines one after
 * another in list order. For each row it takes the waiting lines, or the customer limit's list
 * when a limit is set. It gives each line as much as the row still holds before moving to the next
 * line. It stops early once as many lines are fully served as there are lines in data.
 */
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.WaveProcessor;
using SCM.WMS7.Service.Outbound.Wave;

using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.AllocateProcess.Strategy
{
    /// <summary>
    /// 策略類別：依照貨量進行分配
    /// </summary>
    public class AllocateProcessStrategyByQty : AllocateProcessStrategyBase
    {
        public AllocateProcessStrategyByQty(CacheLocationData locationData) : base(locationData)
        {
        }

        /// <summary>
        /// 讓庫存 同品 依派工筆數 平均派出
        /// </summary>
        public override Dictionary<WaveOrderDistributeInfo, AllocateProcessResult> Calculator(ProductDateInvData rangeData, List<WaveOrderDistributeInfo> data)
        {
            Reset();

            var invs = rangeData.ProductDates.SelectMany(n => rangeData.ProductDataInvs[n])    // 將商品FIFO批號日期由舊到新拆開一起走
                .Where(n => n.AVAILABLE_QTY > 0)
                .ToList();

            var currResult = new Dictionary<WaveOrderDistributeInfo, AllocateProcessResult>();
            foreach (var inv in invs)
            {
                // 取得派工資料
                var orderDatas = data
                    .Where(n => n.WAIT_DISTRIBUTE_QTY > 0)
                    .ToList();

                if(invLimit != null)
                {
                    // The limit list is built from all of data, so lines already at 0 can be in
                    // it; the loop below steps past them.
                    orderDatas = invLimit.GetLimitDatas(inv.SKU_ID, inv, data);
                }

                if (orderDatas.Count == 0) continue;

                // Example: a row of 10 with lines waiting 4, 3 and 6 gives 4, 3 and 3, leaving the
                // last line waiting 3 for the next row; idx starts again at 0 for each row.
                var idx = 0;
                while (inv.AVAILABLE_QTY > 0)
                {
                    var order = orderDatas[idx];          // 取得派工明細的筆數（順序）

                    if (order.WAIT_DISTRIBUTE_QTY == 0)
                    {
                        idx++;
                        if (idx == orderDatas.Count) break;
                        continue;
                    }

                    var orderCavityQty = order.WAIT_DISTRIBUTE_QTY;       // 派工明細的貨量

                    var currAllocateQty = Math.Min(inv.AVAILABLE_QTY.Value, orderCavityQty);    // 取兩者的小數 決定分配量
                    inv.AVAILABLE_QTY -= currAllocateQty;
                    order.WAIT_DISTRIBUTE_QTY -= currAllocateQty;

                    AddAllocateResult(currResult, inv, order, currAllocateQty);

                    // A line filled by the last units of a lot is recorded as completed before
                    // the loop stops.
                    if (order.WAIT_DISTRIBUTE_QTY == 0) AddCompletedResult(order);
                    if (inv.AVAILABLE_QTY == 0) break;
                    else if (order.WAIT_DISTRIBUTE_QTY == 0)
                    {
                        idx++;
                        if (idx == orderDatas.Count) break;
                    }
                }
                if (IsCalculatorResultComplete(data)) break;
            }
            return currResult;
        }
    }
}
