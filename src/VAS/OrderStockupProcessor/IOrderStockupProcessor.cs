/*
 * Stockup processor that receives a stockup strategy and turns wave distribution info into
 * production stockup detail rows.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Outbound.Wave;
using SCM.WMS7.Service.VAS.OrderStockupProcessor.Strategy;
using System.Collections.Generic;

namespace SCM.WMS7.Service.VAS.OrderStockupProcessor
{
    /// <summary>
    /// 工单备货流程处理器
    /// VAS，加工，拆卸 三合一超级大工单
    /// </summary>
    public interface IOrderStockupProcessor
    {
        void SetStrategy(IOrderStockupStrategy strategy);
        /// <summary>
        /// Has the same signature as IOrderStockupStrategy.Generate.
        /// </summary>
        List<production_stockup_detail> Generate(WaveOrderDistributeInfo processData);
    }
}
