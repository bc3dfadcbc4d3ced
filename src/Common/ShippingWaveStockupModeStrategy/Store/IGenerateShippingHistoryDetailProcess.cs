using System.Collections.Generic;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store
{
    /// <summary>
    /// 生成发运单历史数据
    /// </summary>
    public interface IGenerateShippingHistoryDetailProcess
    {
        /// <summary>
        /// 备货单发运单明细编辑数据
        /// </summary>
        Dictionary<shipping_pick_detail, decimal> GetProcessData();
    }
}
