/*
 * Splits shipping stockup detail query DTOs for a shipping_order_detail and returns the resulting
 * list.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.Outbound
{
    public interface IShippingStockupSplitProcess:IAllocateDataSplitProcess
    {
        List<ShippingStockupDetailQueryDTO> Split(shipping_order_detail detail,
            List<ShippingStockupDetailQueryDTO> spds);
    }
}
