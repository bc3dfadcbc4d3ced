/*
 * Reports whether a VAS order detail has a stockup quantity, and returns that quantity.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.VAS.VasOrder.Processor
{
    /// <summary>
    /// VAS-加工-备货数量提供者
    /// </summary>
    public interface IVasOrderDetailAssignQtyDataProvide
    {
        bool HasQty(vas_order_detail detail);
        decimal GetQty(vas_order_detail detail);
    }
}
