/*
 * Declares a call that returns a decimal quantity for a shipping order detail, given a surplusQty.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Outbound.OrderGenerateData
{
    /// <summary>
    /// 出库单生成数据
    /// </summary>
    public interface IOrderGenerateData
    {
        decimal GetProcessQty(shipping_order_detail detail, decimal surplusQty);
    }
}
