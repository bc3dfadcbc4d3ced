using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.ProcessHook
{
    /// <summary>
    /// 出库单处理器钩子
    /// </summary>
    public interface IOutboundProcessorHook
    {
        /// <summary>
        /// 修改订单状态前执行
        /// </summary>
        /// <param name="detail"></param>
        void DoBeforeUpdateStatus(shipping_order_detail detail);
    }
}
