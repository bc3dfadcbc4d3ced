using System.Collections.Generic;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store
{
    /// <summary>
    /// 生成发运单备货单数据
    /// </summary>
    public interface IGenerateShippingStockupDetail
    {
        /// <summary>
        /// 备货单发运单明细编辑数据
        /// </summary>
        List<RepeatKeyValuePair<shipping_stockup_detail, decimal>> GetProcessData();
    }
}
