/*
 * Interceptor that sends outbound pre-events before CreateDetail, UpdateDetail and Shipping run.
 * It uses a PerRequestLogIdCount named StandardPreEventLog, with empty ids turned off. All other
 * methods proceed without logging.
 */
using Castle.DynamicProxy;
using SCM.WMS7.Service.Common.Interception;
using SCM.WMS7.Service.Common.LogIdCount;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;


namespace SCM.WMS7.Service.Common.Interception.AOP
{
    public partial class ShippingOrderPerRequestBeginEventLogInterception : IInterceptor
    {
        Dictionary<string, StandardPreEventCode> logMethodMap;
        LogIdCountAbstrator logIdCount;
        public ShippingOrderPerRequestBeginEventLogInterception()
        {
            // The two detail methods map to detail-level codes and Shipping to the order-level
            // code. The names are matched exactly against the intercepted method.
            logMethodMap = new Dictionary<string, StandardPreEventCode>() {
                {"CreateDetail",StandardPreEventCode.OUT_DETAIL_PRE_CREATE },
                {"UpdateDetail",StandardPreEventCode.OUT_DETAIL_PRE_UPDATE },
                {"Shipping",StandardPreEventCode.OUT_PRE_SHIPPING },//OUT_PRE_SHIPPING 出库预发货开始:出库单:{0}
            };
            // This counter shares the StandardPreEventLog name used by
            // ReceiptPerRequestBeginEventLogInterception.
            logIdCount = new PerRequestLogIdCount("StandardPreEventLog");
            logIdCount.IsSupportEmptyId = false;//不支持空ID
        }
        public bool WillExecute => true;
        public IEnumerable<Type> GetRequiredInterfaces()
        {
            return Type.EmptyTypes;
        }

        public void Intercept(IInvocation invocation)
        {
            // The event is sent before Proceed, so it is logged whether or not the call succeeds.
            PreEventLog.Send(invocation, logMethodMap, logIdCount);
            invocation.Proceed();
        }
    }
}
