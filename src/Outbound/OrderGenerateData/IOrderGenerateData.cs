/*
 * Computes a decimal process quantity for one shipping_order_detail from a given surplus quantity.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Outbound.OrderGenerateData
{
    public interface IOrderGenerateData
    {
        decimal GetProcessQty(shipping_order_detail detail, decimal surplusQty);
    }
}
