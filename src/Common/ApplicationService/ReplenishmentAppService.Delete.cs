/*
 * Deletes one replenishment order under a named lock scoped to the current warehouse. The lock is
 * set up and taken first. Then a delete-addition processor is resolved and initialised with the
 * id, the order is deleted, and the processor is executed. Finally everything is committed while
 * the lock is still held.
 */
using Quantum.Framework.Application;
using Quantum.Framework.Infrastructure;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using System;
using Quantum.Framework.WebUI;
using SCM.WMS7.Service.Common.Processor;
using Quantum.Applications.Process.GenerateData;
using SCM.WMS7.DTO.Options;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Common.Workbench;
using SCM.WMS7.DTO.Workbench;
using SCM.WMS7.Service.Common.Processor.Replenishment;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Command;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// 补货单应用层
    /// </summary>
    public class ReplenishmentAppService : SCM.WMS7.Service.Common.ApplicationService.AppServiceBase
    {
        /// <summary>
        /// 补货单服务
        /// </summary>
        private SCM.WMS7.Service.Inv.ReplenishmentService replenishmentService;

        /// <summary>
        /// 构造函数
        /// </summary>
        public ReplenishmentAppService(Quantum.Framework.IWmsWorkContext unity, Quantum.FrameWorkCore.EFEx.UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> unitOfWork, SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<SCM.WMS7.Model.Models.scmwmsContext> unitOfWorkWrap, SCM.WMS7.Service.Inv.ReplenishmentService replenishmentService) : base(unity, unitOfWork, unitOfWorkWrap)
        {

            this.replenishmentService = replenishmentService;
        }

        /// <summary>
        /// 删除补货单
        /// </summary>
        public void Delete(string replenishmentId)
        {
            // The lock manager is disposed when the using block exits, which happens after the
            // commit or after any exception; an exception anywhere inside skips the commit.
            using (var lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<SCM.WMS7.DTO.Enum.ReplenishmentOperationDesc>("ReplenishmentDeleteTask", null, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes, null, null))
            {
                // The warehouse id is set before Init and Lock.
                lockManager.SetWhId(CommonMethod.GetWhGid(Unity));
                // The replenishment id is the lock target, and NoWait is passed for this
                // acquisition.
                lockManager.Init(replenishmentId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, null, null);
                lockManager.Lock();
                SCM.WMS7.Service.Common.Processor.Replenishment.ReplenishmentDeleteAdditionProcessor deleteAdditionProcessor = Unity.Resolve<SCM.WMS7.Service.Common.Processor.Replenishment.ReplenishmentDeleteAdditionProcessor>();
                // The processor is initialised before the order is deleted and executed after it,
                // so this order of calls must be kept.
                deleteAdditionProcessor.Init(replenishmentId);

                replenishmentService.Delete(replenishmentId);
                deleteAdditionProcessor.Exceute();
                AppServiceCommon.Commit(this);
            }
        }
    }
}
