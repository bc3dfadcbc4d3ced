using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.WaveProcessor.StockupTiming
{
    public interface IStockupTimingFactory
    {
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Creates the stock-up timing calculator that the wave template calls for.
        /// </summary>
        IStockupTiming Create(wave_template template);
#endif
    }
}
