/*
 * Base for per-order interception checks. SetOrderId, for subclasses to call, rejects a null or
 * empty id. Only when the id differs from the current one does it store the id and run Reset, then
 * Prepare, so subclass state is rebuilt once per order. The data provider is set separately
 * through SetProvide and kept until it is replaced.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.OrderInterception.Provide;

namespace SCM.WMS7.Service.Common.OrderInterception
{
    /// <summary>
    /// 订单业务截流基类
    /// </summary>
    public abstract class OrderInterceptionBase : IOrderInterception
    {
        /// <summary>
        /// Private setter, so only SetOrderId changes it; it stays null until the first valid id
        /// arrives.
        /// </summary>
        protected string OrderId { get; private set; }
        protected IProcessDataProvide DataProvide { get; private set; }

        /// <summary>
        /// 业务类型
        /// </summary>
        protected abstract Module Module { get; }

        /// <summary>
        /// 设置数据提供者
        /// </summary>
        /// <param name="dataProvide"></param>
        public void SetProvide(IProcessDataProvide dataProvide)
        {
            DataProvide = dataProvide;
        }

        /// <summary>
        /// 截流
        /// </summary>
        /// <param name="orderId"></param>
        public abstract void Intercept(string orderId);
        
        /// <summary>
        /// 设置订单号
        /// </summary>
        /// <param name="orderId"></param>
        /// <exception cref="System.ArgumentNullException"></exception>
        protected void SetOrderId(string orderId)
        {
            if (string.IsNullOrEmpty(orderId))
            {
                throw new System.ArgumentNullException(nameof(orderId),nameof(SetOrderId) + "必须有订单号");
            }

            // Repeating the same id skips Reset and Prepare, so data already prepared for that
            // order is reused. For example, ids "A" then "A" prepare once, while "A" then "B"
            // prepare twice.
            if (OrderId != orderId)
            {
                OrderId = orderId;
                // Reset runs before Prepare so that state left from the previous order is cleared
                // before the new order's data is loaded.
                Reset();
                Prepare();
            }
        }

        /// <summary>
        /// 重置方法
        /// </summary>
        protected virtual void Reset()
        {
        }

        /// <summary>
        /// 订单准备时触发
        /// </summary>
        protected virtual void Prepare()
        {
        }
    }
}
