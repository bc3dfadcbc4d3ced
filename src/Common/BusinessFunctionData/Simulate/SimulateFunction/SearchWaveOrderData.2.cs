/*
 * Gathers per-wave order figures for the simulator. Execute drops removed orders from the wave's
 * order list and loads order detail lines summed per SKU and order. Depending on the template's
 * distribution mode, it then loads either pick lines or stockup lines and writes the totals into a
 * per-wave output object that goes to the collect factory. Each wave ID caches its query results,
 * so only the first call for a wave queries the repository, and later calls filter the cached rows
 * by the current order list. SetDataCollectFactory must run before Execute, which uses the
 * factory.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.BusinessFunctionData.Collect;
using SCM.WMS7.Service.Common.BusinessFunctionData.Collect.DTO;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.BusinessFunctionData.Simulate.SimulateFunction
{
    /// <summary>
    /// 模拟器功能数据采集
    /// 搜索波次订单明细
    /// </summary>
    public class SearchWaveOrderData : IHasDataCollect
    {
        private CrudRepositoryBase repo;

        public SearchWaveOrderData(CrudRepositoryBase repo)
        {
            this.repo = repo;

            outputs = new Dictionary<string, SearchWaveOrderDataOutputDTO>();
            waveOrderData = new Dictionary<string, List<SearchWaveOrderDataDTO>>();
            allPicks = new Dictionary<string, List<shipping_pick_detail>>();
            allStockups = new Dictionary<string, List<shipping_stockup_detail>>();
        }

        private IBusinessFunctionDataCollectFactory dataCollectFactory;
        /// <summary>
        /// One output object per wave, created on the first Execute for that wave; later calls
        /// overwrite the fields of the same instance.
        /// </summary>
        private Dictionary<string, SearchWaveOrderDataOutputDTO> outputs;
        /// <summary>
        /// These three caches are keyed by wave ID and filled with the order list of the first call
        /// for that wave. Later calls can only narrow the rows to orders that were in that first
        /// list.
        /// </summary>
        private Dictionary<string, List<SearchWaveOrderDataDTO>> waveOrderData;
        private Dictionary<string, List<shipping_pick_detail>> allPicks;
        private Dictionary<string, List<shipping_stockup_detail>> allStockups;
        /// <summary>
        /// Template from the latest Execute, read by CalculatorOutput.
        /// </summary>
        private wave_template template;

        public void SetDataCollectFactory(IBusinessFunctionDataCollectFactory dataCollectFactory)
        {
            this.dataCollectFactory = dataCollectFactory;
        }

        public void Execute(string waveId, wave_template template, SplitAndCreateWaveDTO data)
        {
            if (!outputs.ContainsKey(waveId))
            {
                outputs.Add(waveId, new SearchWaveOrderDataOutputDTO());
            }
            this.template = template;

            var orderIds = data.OrderIds;
            if (data.RemoveOrderIds != null)
            {
                // RemoveAll edits data.OrderIds itself, so the caller's list also loses these IDs.
                orderIds.RemoveAll(n => data.RemoveOrderIds.Contains(n));
            }

            var waveData = GetWaveOrderData(orderIds, waveId);

            var output = CalculatorOutput(waveId, orderIds, waveData);
            // Passed through unchanged and may be null.
            output.RemoveOrderIds = data.RemoveOrderIds;

            var fnId = FunctionName.SearchWaveOrderData;
            var step = SearchWaveOrderDataStep.CollectStage.Code();
            // Collection happens only while the factory's Data does not yet contain this function
            // name. Once it does, later calls still update the output but do not collect it again.
            if (!dataCollectFactory.Data.Contains(fnId))
            {
                dataCollectFactory.Create(fnId, step).Collect(waveId, output);
            }
        }

        private SearchWaveOrderDataOutputDTO CalculatorOutput(string waveId, List<string> orderIds, List<SearchWaveOrderDataDTO> waveOrderData)
        {
            int allocatedLineCount = 0;
            int stockupLineCount = 0;

            // A non-empty generate-task rule ID on the template marks the wave as creating pick
            // tasks.
            var isCreatePickTask = !string.IsNullOrEmpty(template.GENERATE_TASK_RULE_ID);

            List<shipping_pick_detail> picks = null;
            List<shipping_stockup_detail> stockups = null;

            // Wave mode counts pick lines with a positive allocated quantity; any other mode
            // counts stockup lines. The list for the unused mode stays null and its line count
            // stays 0.
            if (template.DISTRIBUTION_MODE == ExcuteMode.Wave.Code())
            {
                if (!allPicks.ContainsKey(waveId))
                {
                    allPicks.Add(waveId, repo.GetByQuery<shipping_pick_detail>(x => orderIds.Contains(x.SHIPPING_ORDER_ID) && x.ALLOCATED_QTY > 0));
                    picks = allPicks[waveId];
                }
                else
                {
                    picks = allPicks[waveId].Where(n => orderIds.Contains(n.SHIPPING_ORDER_ID)).ToList();
                }
                allocatedLineCount = picks.Count;
            }
            else
            {
                if (!allStockups.ContainsKey(waveId))
                {
                    // Stockup lines already in Stockup or Closed status are left out, so only open
                    // lines are counted.
                    var compltedStatus = new[] { OrderStockupStatus.Stockup, OrderStockupStatus.Closed };

                    allStockups.Add(waveId, repo.GetByQuery<shipping_stockup_detail>(x => orderIds.Contains(x.SHIPPING_ORDER_ID) && !compltedStatus.Contains(x.STOCKUP_STATUS_SC)));
                    stockups = allStockups[waveId];
                }
                else
                {
                    stockups = allStockups[waveId].Where(n => orderIds.Contains(n.SHIPPING_ORDER_ID)).ToList();
                }

                stockupLineCount = stockups.Count;
            }

            var output = outputs[waveId];
            output.OrderCount = orderIds.Count;
            // SKUs are counted once across orders: if order A has SKU1 and SKU2 and order B has
            // SKU1, there are three detail rows but SkuCount is 2.
            output.SkuCount = waveOrderData.Select(n => n.SKU_ID).Distinct().Count();
            // Quantities are summed over the detail rows of the orders still in the list.
            output.AllocatedQty = waveOrderData.Sum(n => n.ALLOCATED_QTY) ?? 0;
            output.PickedQty = waveOrderData.Sum(n => n.PICKED_QTY) ?? 0;
            output.ShippedQty = waveOrderData.Sum(n => n.SHIPPED_QTY) ?? 0;
            output.StockupQty = waveOrderData.Sum(n => n.STOCKUP_QTY) ?? 0;
            output.AllocatedLineCount = allocatedLineCount;
            output.StockupLineCount = stockupLineCount;
            output.Details = waveOrderData;
            output.Picks = picks;
            output.Stockups = stockups;
            output.IsCreatePickTask = isCreatePickTask;
            output.DistributionMode = template.DISTRIBUTION_MODE;

            return output;
        }

        private List<SearchWaveOrderDataDTO> GetWaveOrderData(List<string> orderIds, string waveId)
        {
            if (!waveOrderData.ContainsKey(waveId))
            {
                // Grouping gives one row per SKU and order pair with its quantities summed. For
                // example, two lines of SKU S on order O1, allocated 3 and 2, become one row with
                // ALLOCATED_QTY 5.
                waveOrderData.Add(waveId, repo.GetQueryableByQuery<shipping_order_detail>(x => orderIds.Contains(x.SHIPPING_ORDER_ID))
                                                            .GroupBy(n => new { SKU_ID = n.SKU_ID, SHIPPING_ORDER_ID = n.SHIPPING_ORDER_ID })
                                                            .Select(n => new SearchWaveOrderDataDTO()
                                                            {
                                                                SKU_ID = n.Key.SKU_ID,
                                                                SHIPPING_ORDER_ID = n.Key.SHIPPING_ORDER_ID,
                                                                ALLOCATED_QTY = n.Sum(m => m.ALLOCATED_QTY),
                                                                PICKED_QTY = n.Sum(m => m.PICKED_QTY),
                                                                SHIPPED_QTY = n.Sum(m => m.SHIPPED_QTY),
                                                                STOCKUP_QTY = n.Sum(m => m.STOCKUP_QTY),
                                                                ORDER_QTY = n.Sum(m => m.ORDER_QTY)
                                                            })
                                                            .ToList());
                return waveOrderData[waveId];
            }
            else
            {
                // A new list is returned here, while the first call returns the cached list
                // itself.
                return waveOrderData[waveId].Where(n => orderIds.Contains(n.SHIPPING_ORDER_ID)).ToList();
            }
        }
    }
}
