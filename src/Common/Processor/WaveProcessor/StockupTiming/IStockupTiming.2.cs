/*
 * Calculates stockup timing for a replenishment and its wave stockup details. A factory picks the
 * calculator for each wave_template.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.WaveProcessor.StockupTiming
{
    public interface IStockupTiming
    {
        StockupTimingData Calc(replenishment rep, List<wave_stockup_detail> stockups);
    }

    public interface IStockupTimingFactory
    {
        IStockupTiming Create(wave_template template);
    }
}
