/*
 * Parameterless GetProcessData yielding a list of ShippingEquipmentDetailEditDTO items, so its
 * inputs come from the implementation's own state.
 */
using SCM.WMS7.DTO.Edit;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store
{
    /// <summary>
    /// 生成出库周转箱任务
    /// </summary>
    public interface IGenerateShippingEquipmentDetailEditDTOProcess
    {
        List<ShippingEquipmentDetailEditDTO> GetProcessData();
    }
}
