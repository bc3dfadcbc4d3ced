/*
 * Carries a stock-up timing result: whether the timing is met, and the replenishment groups
 * matched to the stock-up lines they cover.
 */
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.WaveProcessor.StockupTiming
{
    public class StockupTimingData
    {
        /// <summary>
        /// 时机是否达成可以进行后续操作
        /// </summary>
        public bool IsAchieveTiming { get; set; }

        /// <summary>
        /// Empty when the timing is not met; otherwise one entry per matched group.
        /// </summary>
        public List<StockupTimingLotAttributeData> Data { get; set; }
    }

    public class StockupTimingLotAttributeData
    {
        public List<replenishment> Replenishments { get; set; }

        public List<wave_stockup_detail> Stockups { get; set; }
    }
}
