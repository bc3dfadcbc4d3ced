using Castle.DynamicProxy;
using Quantum.Framework;
using SCM.WMS7.Common.Items;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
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
    }
}
