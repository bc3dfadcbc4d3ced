/*
 * Castle interceptor that sends the REC_STATEMENT_P_CANCEL_APPROV begin event before a method
 * named Cancel runs. Other methods pass straight through. Logging is delegated to PreEventLog.Send
 * with this instance's own counter.
 */
using System.Collections.Generic;
using Castle.DynamicProxy;
using SCM.WMS7.Service.Common.LogIdCount;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Common.Interception;
using SCM.WMS7.Service.Common.Interception.AOP;

namespace SCM.WMS7.Service.Common.Interception.AOP
{
    public partial class BillingStatementApprovedBeginEventLogInterception : IInterceptor
    {
        Dictionary<string, StandardPreEventCode> logMethodMap;
        LogIdCountAbstrator logIdCount;
        public BillingStatementApprovedBeginEventLogInterception()
        {
            // Lookup is by exact method name, so an overload or a differently named cancel method
            // would not log.
            logMethodMap = new Dictionary<string, StandardPreEventCode>() {  
                {"Cancel",StandardPreEventCode.REC_STATEMENT_P_CANCEL_APPROV },
                 };
            // The counter belongs to this interceptor instance and is shared by every call it
            // intercepts.
            logIdCount = new DefaultLogIdCount();
            logIdCount.IsSupportEmptyId = false;//不支持空ID
        }
        public void Intercept(IInvocation invocation)
        {                
                // Logging happens before Proceed, so the begin event is sent even when the
                // intercepted call fails.
                PreMessage(invocation);
                invocation.Proceed();
        }

        private void PreMessage(IInvocation invocation)
        {
            PreEventLog.Send(invocation, logMethodMap, logIdCount);
        }
    }
}
