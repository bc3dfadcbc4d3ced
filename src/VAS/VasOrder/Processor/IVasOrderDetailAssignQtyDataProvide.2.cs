using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.VAS.VasOrder.Processor
{
    /// <summary>
    /// HasQty decides whether a detail needs stock-up at all; GetQty gives the amount for those
    /// that do.
    /// </summary>
    public interface IVasOrderDetailAssignQtyDataProvide
    {
        /// <summary>
        /// 是否需要领料
        /// </summary>
        /// <param name="detail"></param>
        /// <returns></returns>
        bool HasQty(vas_order_detail detail);

        /// <summary>
        /// 获取领料数量
        /// </summary>
        /// <param name="detail"></param>
        /// <returns></returns>
        decimal GetQty(vas_order_detail detail);
    }
}
