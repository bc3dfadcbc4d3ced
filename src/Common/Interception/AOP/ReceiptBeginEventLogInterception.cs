using Castle.DynamicProxy;
using SCM.WMS7.Service.Common.LogIdCount;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Interception.AOP
{
    public partial class ReceiptBeginEventLogInterception : IInterceptor
    {
        Dictionary<string, StandardPreEventCode> logMethodMap;
        LogIdCountAbstrator logIdCount;
        public ReceiptBeginEventLogInterception()
        {
            // Delete and WholeDelete share one event code, so both log as a delete.
            logMethodMap = new Dictionary<string, StandardPreEventCode>() {
                {"Create",StandardPreEventCode.IN_PRE_CREATE},//IN_PRE_CREATE 入库单预新增开始:入库单:{0}
                {"Edit",StandardPreEventCode.IN_PRE_EDIT },//IN_PRE_EDIT 入库单预编辑开始:入库单:{0}
                {"Delete",StandardPreEventCode.IN_PRE_DELETE },//IN_PRE_DELETE 入库单预删除开始:入库单:{0}
                {"WholeDelete",StandardPreEventCode.IN_PRE_DELETE },//IN_PRE_DELETE 入库单预删除开始:入库单:{0}
                {"Cancel",StandardPreEventCode.IN_PRE_CANCEL },//IN_PRE_CANCEL 入库单预取消开始:入库单:{0}
                {"Close",StandardPreEventCode.IN_PRE_CLOSE },//IN_PRE_CLOSE 入库单预关单开始:入库单:{0}
                {"Receiving",StandardPreEventCode.IN_PRE_RECEIVING },//IN_PRE_RECEIVING 入库预收货开始:入库单:{0},收货单:{1}
                {"CancelReceiving",StandardPreEventCode.IN_PRE_CANCEL_RECEIVING },//IN_PRE_CANCEL_RECEIVING 入库预取消收货开始:入库单:{0},收货单:{1}
            };
            // Unlike the sibling interceptors, IsSupportEmptyId is left at its default here.
            logIdCount = new DefaultLogIdCount();
        }
        public bool WillExecute => true;
        public IEnumerable<Type> GetRequiredInterfaces()
        {
            return Type.EmptyTypes;
        }

        public void Intercept(IInvocation invocation)
        {
            PreEventLog.Send(invocation, logMethodMap, logIdCount);
            invocation.Proceed();
        }
    }

    /// <summary>
    /// Sends the standard pre (begin) event of an intercepted method before it runs.
    /// </summary>
    internal static class PreEventLog
    {
        /// <summary>
        /// Only mapped methods log. The id is the first argument when it is a string (string
        /// lists are joined with ","); each id and event is logged once per counter.
        /// </summary>
        public static void Send(IInvocation invocation, Dictionary<string, StandardPreEventCode> logMethodMap, LogIdCountAbstrator logIdCount)
        {
            if (!logMethodMap.TryGetValue(invocation.Method.Name, out var code))
            {
                return;
            }
            var first = invocation.Arguments.Length > 0 ? invocation.Arguments[0] : null;
            var id = first as string ?? (first is IEnumerable<string> ids ? string.Join(",", ids) : null);
            if (logIdCount.IsLoged(id, code.ToString()))
            {
                return;
            }
            var messageTool = Quantum.Framework.QuantumContexts.Context.GetCurrentWorkContxt<Quantum.Framework.IWmsWorkContext>().Resolve<MessageTool>();
            messageTool.RegisterStandardPreEventCode(code);
            messageTool.SendPreStandardBeginEventLog(invocation.Arguments, id);
        }
    }
}
