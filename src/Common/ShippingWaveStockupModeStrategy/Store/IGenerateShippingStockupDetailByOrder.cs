/*
 * For one shipping order id, returns stock-up details paired with decimal values, as a list of
 * pairs rather than the dictionary that the pick variant uses.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store
{
    public interface IGenerateShippingStockupDetailByOrder
    {
        /// <summary>
        /// 备货单发运单明细编辑数据
        /// </summary>
        List<RepeatKeyValuePair<shipping_stockup_detail, decimal>> GetProcessData(string shippingOrderId);
    }
}
