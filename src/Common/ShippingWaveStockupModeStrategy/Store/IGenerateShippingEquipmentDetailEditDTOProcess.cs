using System.Collections.Generic;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store
{
    /// <summary>
    /// 生一单一品生成发运设备明细相关的数据的处理
    /// 主要就是明细转换方向
    /// </summary>
    public interface IGenerateShippingEquipmentDetailEditDTOProcess
    {
        /// <summary>
        /// 备货单发运单明细编辑数据
        /// </summary>
        List<ShippingEquipmentDetailEditDTO> GetProcessData();
    }
}
