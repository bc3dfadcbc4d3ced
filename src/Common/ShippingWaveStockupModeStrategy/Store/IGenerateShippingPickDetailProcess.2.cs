/*
 * Parameterless GetProcessData mapping shipping_pick_detail entries to decimal values.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store
{
    public interface IGenerateShippingPickDetailProcess
    {
        Dictionary<shipping_pick_detail, decimal> GetProcessData();
    }
}
