/*
 * Splits shipping pick detail query DTOs for a shipping_order_detail and returns the resulting
 * list.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.Outbound
{
    public interface IShippingPickDetailSplitProcess:IAllocateDataSplitProcess
    {
        List<ShippingPickDetailQueryDTO> Split(shipping_order_detail detail,
            List<ShippingPickDetailQueryDTO> spds);
    }
}
