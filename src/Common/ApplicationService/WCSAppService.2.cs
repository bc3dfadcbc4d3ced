using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Processor.WCSProcessor;
using System.Collections.Generic;
using System.Linq;
using FunctionStatusProxyService;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class WCSAppService : AppServiceBase
    {
        public WCSAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {

        }

        /// <summary>
        /// WCS下架取消
        /// </summary>
        /// <param name="taskId">任务ID</param>
        /// <param name="lpnId">托盘</param>
        /// <param name="isAgainAllocate">是否需要重新分配</param>
        public void WCSOutCancel(string taskId, string lpnId, string exceptionType, bool isAgainAllocate = false)
        {
            try
            {
                var wcsOutCancelProcessor = Unity.Resolve<WCSOutCancelProcessor>();
                // The lock is keyed on this operation name and the pallet, and uses NoWait rather
                // than the three-retry condition that device task push uses.
                var QuantumLockManager = QuantumLockManagerProxy.GetQuantumLockManager("WCSOutCancel",
                    lpnId, null, QuantumLockManagerProxy.LockCondition.NoWait);
                using (QuantumLockManager)
                {
                    QuantumLockManager.SetWhId(CommonMethod.GetWhGid(Unity));
                    QuantumLockManager.Lock();

                    UnitOfWorkWrap.ProhibitCommit();
                    wcsOutCancelProcessor.Init(taskId, lpnId);

                    //是否需要重新分配
                    var OrderLineQtyMap = new Dictionary<string, Dictionary<decimal, decimal?>>();
                    // The map is read after Init but before Exceute, so it captures the order line
                    // quantities before the cancel changes them. It stays empty when no
                    // reallocation is asked for.
                    if (isAgainAllocate)
                    {
                        OrderLineQtyMap = wcsOutCancelProcessor.GetOrderLineQtyMap();
                    }

                    wcsOutCancelProcessor.SetExceptionType(exceptionType);
                    wcsOutCancelProcessor.Exceute();

                    // Reallocation goes in the callback passed to Commit. It is skipped when the
                    // map is empty, so a cancel with no captured lines allocates nothing.
                    AppServiceCommon.Commit(this, () => {
                        if (isAgainAllocate && OrderLineQtyMap.Any())
                        {
                            AgainAllocate(OrderLineQtyMap);
                        }

                        return;
                    });
                }
            }
            catch (System.Exception ex)
            {
                // Errors from the lock, the cancel and the reallocation are all logged with the
                // task and pallet ids, then rethrown.
                LogExExt.LogFullException($"任务{taskId}托盘{lpnId}WCS下架取消失败:", ex);
                throw;
            }
        }

        /// <summary>
        /// 重新分配
        /// </summary>
        /// <param name="OrderLineQtyMap"></param>
        private void AgainAllocate(Dictionary<string, Dictionary<decimal, decimal?>> OrderLineQtyMap)
        {
            try
            {
                var allocateProcessor = Unity.Resolve<AllocationProcessor>();
                foreach (var item in OrderLineQtyMap)
                {
                    // The same processor is reused for every order line, so its data must be set
                    // again before each Exceute.
                    allocateProcessor.SetProcessData(item.Value);
                    allocateProcessor.Exceute(item.Key);
                }
                // There is one commit for all lines. If any line throws, nothing here is committed
                // and the exception is rethrown.
                AppServiceCommon.Commit(this, null);
            }
            catch (System.Exception ex)
            {
                LogExExt.LogFullException("重新分配失败:", ex);
                throw;
            }
        }
    }
}
