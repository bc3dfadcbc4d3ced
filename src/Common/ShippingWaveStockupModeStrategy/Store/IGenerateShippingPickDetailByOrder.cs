/*
 * For one shipping order id, returns a map from shipping pick details to decimal values.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store
{
    /// <summary>
    /// 生成按工单备货类型的发运单数据
    /// </summary>
    public interface IGenerateShippingPickDetailByOrder
    {
        Dictionary<shipping_pick_detail, decimal> GetProcessData(string shippingOrderId);
    }
}
