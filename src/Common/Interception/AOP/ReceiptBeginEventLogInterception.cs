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
    }
}
