using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.WaveProcessor.StockupTiming
{
    /// <summary>
    /// 备货时机计算标准接口
    /// </summary>
    public interface IStockupTiming
    {
        /// <summary>
        /// 计算稽
        /// </summary>
        StockupTimingData Calc(replenishment rep, List<wave_stockup_detail> stockups);
    }
}
