/*
 * Parameterless GetProcessData mapping each shipping_pick_detail to a decimal in a dictionary.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store
{
    public interface IGenerateShippingHistoryDetailProcess
    {
        Dictionary<shipping_pick_detail, decimal> GetProcessData();
    }
}
