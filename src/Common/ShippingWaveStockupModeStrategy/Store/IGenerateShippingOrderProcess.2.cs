/*
 * Yields one shipping order edit DTO, its detail edit DTOs, and, from given order details, pick
 * detail query DTOs.
 */
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store
{
    public interface IGenerateShippingOrderProcess
    {
        ShippingOrderEditDTO GetProcessData();

        List<ShippingOrderDetailEditDTO> GetDetailProcessData();

        List<ShippingPickDetailQueryDTO> GetProcessData(List<shipping_order_detail> orderDetails);
    }
}
