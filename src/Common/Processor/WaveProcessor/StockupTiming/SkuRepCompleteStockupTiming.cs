/*
 * Decides whether replenishments into one owner and item's stock-up location have confirmed enough
 * quantity to cover every stock-up group of that item. Stock-up details and replenishments are
 * keyed by the same lot-attribute fields, with the replenishment key also taking its own stock-up
 * difference fields. It returns not achieved at the first uncovered group; otherwise it returns
 * each group paired with its replenishments.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.WaveProcessor.StockupTiming
{
    public class SkuRepCompleteStockupTiming : StockupTimingBase
    {
        public SkuRepCompleteStockupTiming(CrudRepositoryBase repo) : base(repo)
        {
        }

        public override StockupTimingData Calc(replenishment rep, List<wave_stockup_detail> stockups)
        {
            // Only stock-up lines for the replenishment's owner and item take part.
            var currentStockups = stockups
                .Where(n => n.OWNER_ID == rep.OWNER_ID && n.SKU_ID == rep.SKU_ID).ToList();
            // First() throws if no stock-up line matches; the location comes from the first match.
            var reps = GetReplenishments(currentStockups.First().LOC, rep.OWNER_ID, rep.SKU_ID);
            var lotAttrFields = GetLotAttributeFields();
            // Key per stock-up line: lot-attribute fields, plus LPN_ID when the line has a pallet.
            var currentStockupGrps = currentStockups.GroupBy(n => n.GenerateUniqueKey(GetStockupTraceFields(lotAttrFields, n)));
            // Pallet tracing for every replenishment key follows the first stock-up line; each
            // replenishment also adds its comma-separated STOCKUP_DIFFERENT_FIELD list, with none
            // when empty.
            var repGrps = reps.GroupBy(n => n.GenerateUniqueKeyNew(
                 GetRepTraceFields(lotAttrFields, currentStockups.First()),
                 (string.IsNullOrEmpty(n.STOCKUP_DIFFERENT_FIELD) ? new string[] { } : n.STOCKUP_DIFFERENT_FIELD.Split(','))))
                .ToDictionary(n => n.Key, n => n.ToList());
            var datas = new List<StockupTimingLotAttributeData>();
            foreach (var stockupGrp in currentStockupGrps)
            {
                // Coverage is confirmed minus excess quantity; e.g. replenishments confirming 8
                // and 5 with excess 1 cover 12, so a group needing 13 fails.
                if (!repGrps.ContainsKey(stockupGrp.Key) || repGrps[stockupGrp.Key].Sum(n => n.REP_CONFIRM_QTY - n.EXCESS_STOCKUP_QTY) < stockupGrp.Sum(n => n.STOCKUP_QTY))
                {
                    return new StockupTimingData()
                    {
                        IsAchieveTiming = false,
                        Data = new List<StockupTimingLotAttributeData>()
                    };
                }
                datas.Add(new StockupTimingLotAttributeData()
                {
                    Replenishments = repGrps[stockupGrp.Key],
                    Stockups = stockupGrp.ToList()
                });
            }
            return new StockupTimingData()
            {
                IsAchieveTiming = true,
                Data = datas
            };
        }
    }
}
