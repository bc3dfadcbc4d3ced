/*
 * Interceptor that sends the inbound pre-event before Receiving, CancelReceiving or CreateTask
 * runs, using PreEventLog.Send. Its counter is a DefaultLogIdCount owned by this instance, with
 * empty ids turned off. Methods not in the map run without any log.
 */
using Castle.DynamicProxy;
using SCM.WMS7.Service.Common.LogIdCount;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Interception.AOP
{
    public partial class ReceivingBeginEventLogInterception : IInterceptor
    {
        Dictionary<string, StandardPreEventCode> logMethodMap;
        LogIdCountAbstrator logIdCount;
        public ReceivingBeginEventLogInterception()
        {
            // The id logged is the call's first argument, but only when that argument is a string
            // or a string list. Otherwise it is null.
            logMethodMap = new Dictionary<string, StandardPreEventCode>() {
                {"Receiving",StandardPreEventCode.IN_PRE_RECEIVING },//IN_PRE_RECEIVING 入库预收货开始:入库单:{0},收货单:{1}
                {"CancelReceiving",StandardPreEventCode.IN_PRE_CANCEL_RECEIVING },//IN_PRE_CANCEL_RECEIVING 入库预取消收货开始:入库单:{0},收货单:{1}
                {"CreateTask",StandardPreEventCode.IN_PRE_CREATE_PUTAWAY_TASK },//IN_PRE_CREATE_PUTAWAY_TASK 入库单生成上架任务开始:入库单:{0},收货单:{1}
            };
            // This counter lives as long as the interceptor instance, unlike the per-request
            // counter in ReceiptPerRequestBeginEventLogInterception.
            logIdCount = new DefaultLogIdCount();
            logIdCount.IsSupportEmptyId = false;//不支持空ID
        }
        public bool WillExecute => true;
        public IEnumerable<Type> GetRequiredInterfaces()
        {
            // No additional proxy interfaces are required.
            return Type.EmptyTypes;
        }

        public void Intercept(IInvocation invocation)
        {
            // The pre-event goes out before the real method, so a failing call still leaves its
            // begin log.
            PreEventLog.Send(invocation, logMethodMap, logIdCount);
            invocation.Proceed();
        }
    }
}
