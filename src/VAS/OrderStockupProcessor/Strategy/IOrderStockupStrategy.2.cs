/*
 * Init takes a type string and tracked field names; Generate turns distribution data into stockup
 * detail rows.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.VAS.OrderStockupProcessor.Strategy
{
    public interface IOrderStockupStrategy
    {
        void Init(string type, List<string> trackFields);

        List<production_stockup_detail> Generate(Outbound.Wave.WaveOrderDistributeInfo processData);
    }
}
