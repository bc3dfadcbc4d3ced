/*
 * Contract that maps a list of ShippingPickDetailQueryDTO items into a list of
 * ShippingOrderDetailEditDTO items.
 */
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;

namespace SCM.WMS7.Service
{
    public interface IGenerateShippingOrderDetailDTOBySPDProcess
    {
        List<ShippingOrderDetailEditDTO> ToDetailDTOs(List<ShippingPickDetailQueryDTO> spds);
    }
}
