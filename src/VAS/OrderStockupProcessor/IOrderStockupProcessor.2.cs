/*
 * Turns wave distribution data into production stockup detail rows; IOrderStockupStrategy has a
 * Generate with the same signature, so a processor can hand the work to the strategy set
 * beforehand.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.VAS.OrderStockupProcessor.Strategy;
using System.Collections.Generic;

namespace SCM.WMS7.Service.VAS.OrderStockupProcessor
{
    public interface IOrderStockupProcessor
    {
        /// <summary>
        /// 传领料策略
        /// </summary>
        /// <param name="strategy"></param>
        void SetStrategy(IOrderStockupStrategy strategy);
        /// <summary>
        /// 生成领料数据
        /// </summary>
        List<production_stockup_detail> Generate(Outbound.Wave.WaveOrderDistributeInfo processData);
    }
}
