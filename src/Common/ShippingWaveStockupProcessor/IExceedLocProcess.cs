/*
 * Lists target location ids and returns the sku_replenishment for one of them.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ConvertValue;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupProcessor
{
    public interface IExceedLocProcess
    {
        List<string> ToLocs { get; }

        sku_replenishment GetSkuRep(string toLoc);
    }
}
