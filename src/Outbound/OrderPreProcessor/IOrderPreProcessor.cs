/*
 * Init takes an order id and SetIWmsWorkContext a work context; the parameterless Process relies
 * on what these set.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Outbound.OrderPreProcessor
{
    /// <summary>
    /// 订单预处理器接口
    /// </summary>
    public interface IOrderPreProcessor
    {
        void Init(string orderId);

        void SetIWmsWorkContext(IWmsWorkContext iocContext);

        bool IsAllowThread { get; }

        void Process();
    }
}
