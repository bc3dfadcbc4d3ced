using Castle.DynamicProxy;
using Quantum.Framework;
using SCM.WMS7.Common.Items;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.Interception.AOP
{
    public partial class LoadOrderInterceptOrderInterception : IInterceptor
    {
        /// <summary>
        /// Holds the work context and shipping-order cache passed in by the container.
        /// </summary>
        IWmsWorkContext workContext;
        CacheShippingOrderRelatedData orderRelatedData;
        public LoadOrderInterceptOrderInterception(IWmsWorkContext workContext, CacheShippingOrderRelatedData orderRelatedData)
        {
            this.workContext = workContext;
            this.orderRelatedData = orderRelatedData;
        }

        /// <summary>
        /// Always active for every intercepted call.
        /// </summary>
        public bool WillExecute => true;

        public IEnumerable<Type> GetRequiredInterfaces()
        {
            return Type.EmptyTypes;
        }

        /// <summary>
        /// Runs the load order call, then stops it (OT000003, as the outbound flow does) when a shipping order of the load's lines
        /// has been cancelled (IS_CANCEL "Y"); the changes are not committed yet at that point.
        /// </summary>
        public void Intercept(IInvocation invocation)
        {
            invocation.Proceed();
            var details = (invocation.InvocationTarget as SCM.WMS7.Service.Outbound.LoadOrder.ILoadOrderServiceNew)?.ProcessDetails;
            if (details == null)
            {
                return;
            }
            foreach (var orderId in details.Select(n => n.SHIPPING_ORDER_ID).Where(n => !string.IsNullOrEmpty(n)).Distinct())
            {
                orderRelatedData.Register(orderId);
                if (orderRelatedData.GetOrder()?.IS_CANCEL == "Y")
                {
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("Outbound_001247"), orderId, invocation.Method.Name), "OT000003");
                }
            }
        }
    }
}
