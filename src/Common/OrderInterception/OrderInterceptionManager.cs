/*
 * Runs a set of order interceptions. Init picks the interceptions for a module and resolves them
 * from the work context. SetProvide stores one data provider. Intercept hands that provider to
 * each interception and then runs it on the order, in registration order. Intercept does nothing
 * until Init has run, and calling Init again replaces the whole list.
 */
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

        /// <summary>
        /// Registers the interceptions of the module: the SKU status check for outbound transfers;
        /// the SKU status and order checks for the outbound modules.
        /// </summary>
        public void Init(SCM.WMS7.DTO.Enum.Module module)
        {
            // A fresh list is created on each call, so interceptions registered for an earlier
            // module are dropped.
            orderInterceptions = new List<IOrderInterception>();
            // The three transfer modules get only the transfer SKU check; every other module value
            // falls through to the outbound SKU and order pair.
            if (module == SCM.WMS7.DTO.Enum.Module.Otransfer || module == SCM.WMS7.DTO.Enum.Module.INVOTRANSFER || module == SCM.WMS7.DTO.Enum.Module.InvOtransferSku)
            {
                orderInterceptions.Add(unity.Resolve<Sku.InvOtransferSkuInterception>());
            }
            else
            {
                orderInterceptions.Add(unity.Resolve<Sku.OutboundSkuInterception>());
                orderInterceptions.Add(unity.Resolve<Order.OutboundOrderInterception>());
            }
        }

        public void SetProvide(IProcessDataProvide dataProvide)
        {
            this.dataProvide = dataProvide;
        }
        
        public void Intercept(string orderId)
        {
            // Without Init nothing is registered, so the call returns quietly instead of failing.
            if (orderInterceptions == null)
            {
                return;
            }

            foreach (var ix in orderInterceptions)
            {
                // The provider is set just before each Intercept, so an interception sees the
                // provider current at call time, even one set after Init. An exception thrown by
                // one interception stops the ones after it.
                ix.SetProvide(dataProvide);
                ix.Intercept(orderId);
            }
        }
    }
}
