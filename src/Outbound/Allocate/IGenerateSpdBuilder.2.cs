/*
 * Declares a builder that turns a shipping order detail and its allocation data into a list of
 * shipping pick detail query DTOs.
 */
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Setting.AllocateRule;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound.Allocate
{
    public interface IGenerateSpdBuilder
    {
        List<ShippingPickDetailQueryDTO> Generate(shipping_order_detail detail, List<AllocateInvData> allocateDatas);

    }
}
