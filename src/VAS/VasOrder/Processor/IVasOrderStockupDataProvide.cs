/*
 * Receives the grouped quantity and inventory providers, plus the VAS order details to stock up.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.VAS.VasOrder.Processor
{
    public interface IVasOrderStockupDataProvide
    {
        void SetProvides(IVasOrderStockupDataProvides provides);
        void SetProcessData(List<vas_order_detail> details);
    }
}
