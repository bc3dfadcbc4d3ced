/*
 * Handler for order_change_history changes: only records whose STATUS equals the ordinal of
 * OrderChangeHistoryStatus.失败 qualify, and processing hands ScopedTask.Run an action that asks the
 * WMS API client to retry order changes.
 */
using SCM.WMS7.DTO;
using Dapper;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Ioc.Contract;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Subscriber.EntryFieldModify
{
    public class OrderChangeHistoryModify : IEntityModify
    {
        private UnitOfWork<scmwmsContext> unitOfWork;
        private IWmsWorkContext wmsWorkContext;
        public OrderChangeHistoryModify(IWmsWorkContext wmsWorkContext,UnitOfWork<scmwmsContext> unitOfWork)
        {
            this.wmsWorkContext = wmsWorkContext;
            this.unitOfWork = unitOfWork;
        }

        public bool IsValid(object entry)
        {
            // Entries of any other type yield false rather than throwing.
            var history = entry as order_change_history;
            if (history == null)
            {
                return false;
            }
            return history.STATUS == OrderChangeHistoryStatus.失败.Ordinal();
        }

        public void Process(object entry)
        {
            //触发任务发生
            OrderChangeRunRetry();
        }

        private void OrderChangeRunRetry()
        {
            // Reads session id and warehouse from the context ScopedTask.Run passes in, not from
            // the injected wmsWorkContext, and builds a new client per run.
            void action(IWmsWorkContext context)
            {
                var CurrentWH = CommonMethod.GetWhGid(context);
                var client = new Proxy.ThirdParty.WMSApisServiceClient(context.Identity.Ssid, CurrentWH);
                client.OrderChangeRetry();
            }
            ScopedTask.Run(action);
        }
    }
}
