/*
 * Stockup strategy, initialised with a type string and tracked field names, that generates stockup
 * details from wave distribution info.
 */
using SCM.WMS7.Service.Outbound.Wave;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.VAS.OrderStockupProcessor.Strategy
{
    /// <summary>
    /// 工单备货策略
    /// </summary>
    public interface IOrderStockupStrategy
    {
        void Init(string type, List<string> trackFields);
        List<production_stockup_detail> Generate(WaveOrderDistributeInfo processData);
    }
}
