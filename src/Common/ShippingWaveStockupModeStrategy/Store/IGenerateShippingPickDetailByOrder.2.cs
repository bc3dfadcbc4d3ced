/*
 * Given a shipping order ID, GetProcessData maps shipping_pick_detail entries to decimals.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store
{
    public interface IGenerateShippingPickDetailByOrder
    {
        Dictionary<shipping_pick_detail, decimal> GetProcessData(string shippingOrderId);
    }
}
