using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.WaveProcessor.StockupTiming
{
    public interface IStockupTimingFactory
    {
        /// <summary>
        /// Creates the stock-up timing calculator that the wave template calls for.
        /// </summary>
        IStockupTiming Create(wave_template template);
    }
}
