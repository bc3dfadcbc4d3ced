/*
 * Per shipping order ID, returns stockup detail and decimal pairs as a RepeatKeyValuePair list.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store
{
    public interface IGenerateShippingStockupDetailByOrder
    {
        List<RepeatKeyValuePair<shipping_stockup_detail, decimal>> GetProcessData(string shippingOrderId);
    }
}
