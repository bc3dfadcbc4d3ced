using System.Collections.Generic;
using Quantum.Framework;
using SCM.WMS7.Service.Common.OrderInterception.Provide;

namespace SCM.WMS7.Service.Common.OrderInterception
{
    /// <summary>
    /// 订单业务截流管理器(订单截流中心)
    /// </summary>
    public class OrderInterceptionManager : IOrderInterceptionManager, IOrderInterception
    {
        protected enum OrderInterceptionType
        {
            Sku, Order
        }

        private readonly IWmsWorkContext unity;
        private List<IOrderInterception> orderInterceptions;
        private IProcessDataProvide dataProvide;
        
        public OrderInterceptionManager(IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        public void SetProvide(IProcessDataProvide dataProvide)
        {
            this.dataProvide = dataProvide;
        }
        
        /// <summary>
        /// Does nothing when no interceptions are registered.
        /// </summary>
        public void Intercept(string orderId)
        {
            if (orderInterceptions == null)
            {
                return;
            }

            foreach (var ix in orderInterceptions)
            {
                // Each interception receives the current provider right before its Intercept, so a
                // provider swapped between calls takes effect.
                ix.SetProvide(dataProvide);
                ix.Intercept(orderId);
            }
        }
    }
}
