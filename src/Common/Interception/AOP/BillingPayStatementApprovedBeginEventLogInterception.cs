/*
 * Castle interceptor that sends the pay statement cancel-approval begin event before the
 * intercepted method runs. Only a method named Cancel is mapped. PreEventLog.Send does the id
 * extraction and the once-per-counter check.
 */
using System.Collections.Generic;
using Castle.DynamicProxy;
using SCM.WMS7.Service.Common.LogIdCount;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Common.Interception;
using SCM.WMS7.Service.Common.Interception.AOP;

namespace SCM.WMS7.Service.Common.Interception.AOP
{
    public partial class BillingPayStatementApprovedBeginEventLogInterception : IInterceptor
    {
        Dictionary<string, StandardPreEventCode> logMethodMap;
        LogIdCountAbstrator logIdCount;
        public BillingPayStatementApprovedBeginEventLogInterception()
        {
            // Keys must match the intercepted method's name exactly. Any other method is passed
            // through without logging.
            logMethodMap = new Dictionary<string, StandardPreEventCode>() {  
                {"Cancel",StandardPreEventCode.PAY_STATEMENT_P_CANCEL_APPROV },//PAY_STATEMENT_P_CANCEL_APPROV 应付账单取消审核开始:应付账单ID:{0}
                 };
            // Each interceptor instance gets its own DefaultLogIdCount, which is what PreEventLog
            // consults to avoid sending the same id and event twice.
            logIdCount = new DefaultLogIdCount();
            logIdCount.IsSupportEmptyId = false;//不支持空ID
        }
        public void Intercept(IInvocation invocation)
        {                
                // The event is sent before Proceed, so it is logged even if the call itself then
                // throws.
                PreMessage(invocation);
                invocation.Proceed();         
        }

        private void PreMessage(IInvocation invocation)
        {
            PreEventLog.Send(invocation, logMethodMap, logIdCount);
        }
    }
}
