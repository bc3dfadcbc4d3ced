/*
 * Checks whether every item on the stock-up list is covered by confirmed replenishments into the
 * stock-up location. Replenishments for the owner are loaded once and split by item. Within each
 * item, stock-up lines and replenishments are grouped by lot-attribute keys and compared by
 * quantity. The first item without replenishments, or the first uncovered group, ends the check as
 * not achieved.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.WaveProcessor.StockupTiming
{
    public class WaveRepCompleteStockupTiming : StockupTimingBase
    {
        public WaveRepCompleteStockupTiming(CrudRepositoryBase repo) : base(repo)
        {
        }

        public override StockupTimingData Calc(replenishment rep, List<wave_stockup_detail> stockups)
        {
            // Splits the stock-up lines by item.
            var stockupGrps = stockups.GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.ToList());
            // First() throws on an empty list; the location comes from the first line and the
            // owner from the replenishment passed in, with no item filter.
            var reps = GetReplenishments(stockups.First().LOC, rep.OWNER_ID);
            var repGrps = reps.GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.ToList());
            var lotAttrFields = GetLotAttributeFields();
            var datas = new List<StockupTimingLotAttributeData>();
            foreach (var wavestockupGrp in stockupGrps)
            {
                // An item with no replenishments at all fails the timing at once.
                if (!repGrps.ContainsKey(wavestockupGrp.Key))
                {
                    return new StockupTimingData()
                    {
                        IsAchieveTiming = false,
                        Data = new List<StockupTimingLotAttributeData>()
                    }; ;
                }
                var currentStockupGrps = wavestockupGrp.Value.GroupBy(n => n.GenerateUniqueKey(GetStockupTraceFields(lotAttrFields, n)));
                // Pallet tracing is decided by the first stock-up detail of the current item.
                var currentRepGrps = repGrps[wavestockupGrp.Key].GroupBy(n => n.GenerateUniqueKeyNew(
                    GetRepTraceFields(lotAttrFields, wavestockupGrp.Value.First()),
                    (string.IsNullOrEmpty(n.STOCKUP_DIFFERENT_FIELD) ? new string[] { } : n.STOCKUP_DIFFERENT_FIELD.Split(','))))
                    .ToDictionary(n => n.Key, n => n.ToList());
                foreach (var stockupGrp in currentStockupGrps)
                {
                    // Coverage is confirmed minus excess quantity; e.g. confirmed 10 with excess 2
                    // covers 8, so stock-up lines totalling 9 fail.
                    if (!currentRepGrps.ContainsKey(stockupGrp.Key) ||
                        currentRepGrps[stockupGrp.Key].Sum(n => n.REP_CONFIRM_QTY - n.EXCESS_STOCKUP_QTY) < stockupGrp.Sum(n => n.STOCKUP_QTY))
                    {
                        return new StockupTimingData()
                        {
                            IsAchieveTiming = false,
                            Data = new List<StockupTimingLotAttributeData>()
                        }; ;
                    }
                    datas.Add(new StockupTimingLotAttributeData()
                    {
                        Replenishments = currentRepGrps[stockupGrp.Key],
                        Stockups = stockupGrp.ToList()
                    });
                }
            }
            // Reached only when every group of every item is covered.
            return new StockupTimingData()
            {
                IsAchieveTiming = true,
                Data = datas
            };
        }
    }
}
