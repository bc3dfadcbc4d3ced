/*
 * Two GetProcessData overloads: the parameterless one yields shipping order edit DTOs; given order
 * details, the other yields pick detail query DTOs.
 */
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store
{
    public interface IGenerateBatchShippingOrderProcess
    {
        List<ShippingOrderEditDTO> GetProcessData();

        List<ShippingPickDetailQueryDTO> GetProcessData(List<shipping_order_detail> orderDetails);
    }
}
