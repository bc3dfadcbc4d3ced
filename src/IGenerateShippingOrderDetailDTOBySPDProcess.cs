/*
 * Declares one conversion that turns shipping pick detail query DTOs into shipping order detail
 * edit DTOs.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.Service
{
    public interface IGenerateShippingOrderDetailDTOBySPDProcess
    {
        List<ShippingOrderDetailEditDTO> ToDetailDTOs(List<ShippingPickDetailQueryDTO> spds);
    }
}
