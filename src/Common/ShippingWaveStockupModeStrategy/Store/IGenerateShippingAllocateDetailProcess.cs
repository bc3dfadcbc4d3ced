using System.Collections.Generic;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store
{
    /// <summary>
    /// 生成分配工单明细处理方式
    /// </summary>
    public interface IGenerateShippingAllocateDetailProcess
    {
        /// <summary>
        /// 备货单发运单明细编辑数据
        /// </summary>
        List<ShippingPickDetailQueryDTO> GetProcessData();
    }
}
