/*
 * Drives the putaway task detail workbench service for two operations: launching a batch of orders
 * and confirming generated putaway tasks. Each public method takes a lock keyed on an operation
 * descriptor and the workbench, and scopes that lock to the current warehouse. It then calls
 * ProhibitCommit, resolves the service, initializes it, runs the operation and calls Commit once,
 * all inside the using block.
 */
using FunctionStatusProxyService;
using SCM.WMS7.Service;
using AutoMapper;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.Contract.LockManager;
using SCM.WMS7.DTO.Base;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Options;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor.GeneratePutawayTaskProcess;
using SCM.WMS7.Service.Common.Workbench;
using SCM.WMS7.Service.Lib;
using SCM.WMS7.Service.Lib.Utilities;
using System.Collections.Generic;

using SCM.WMS7.Service.Common.EFEx;
using Autofac;
using Quantum.Framework.Infrastructure;
using SCM.Contract.WMS7.CommonMethod;
using SCM.WMS7.Service.Common.BusinessApiCommon;
using SCM.Contract.LockManager.Enum;
using SCM.Contract.WMS7.DataModelProviders;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public partial class PutawayTaskWorkbenchAppService : AppServiceBase
    {
        /// <summary>
        /// All dependencies go straight to AppServiceBase; the methods below reach them through
        /// this.unity, UnitOfWorkWrap and this.Commit.
        /// </summary>
        public PutawayTaskWorkbenchAppService
        (
            Quantum.Framework.IWmsWorkContext unity,
            UnitOfWork<scmwmsContext> unitOfWork,
            UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap
        ) : base(unity, unitOfWork, unitOfWorkWrap)
        {

        }



        /// <summary>
        /// 宣告
        /// </summary>
        /// <param name="workbench"></param>
        /// <param name="options"></param>
        public void Launch(string workbench, List<string> guIds, PutawayTaskWorkbenchOptions options = null)
        {
            //加单据锁
            using (var quantumLockManagerProxy = QuantumLockManagerProxy.GetQuantumLockManager(PickAndSowingWorkbenchOperationDesc.PickAndSowingWorkbenchProcessing, workbench))
            {
                // The warehouse id is set before Lock, so the lock is taken for the warehouse of
                // the current context.
                quantumLockManagerProxy.SetWhId(CommonMethod.GetWhGid(this.unity));
                quantumLockManagerProxy.Lock();
                UnitOfWorkWrap.ProhibitCommit();


                IPutawayTaskDetailWorkbenchService service = GetService();
                service.Init(workbench);
                service.SetOptions(options);
                // One service instance is reused, and SetOrderId switches the current order before
                // each Launch. For guIds [a, b] the calls run SetOrderId(a), Launch,
                // SetOrderId(b), Launch. An empty list launches nothing but still reaches Commit,
                // and a null list throws before any launch.
                foreach (var guId in guIds)
                {
                    service.SetOrderId(guId);
                    service.Launch();
                }

                // Commit runs once after the whole batch, still inside the using block, so the
                // lock proxy is disposed only after it.
                this.Commit();
            }

        }

        /// <summary>
        /// 确认
        /// </summary>
        /// <param name="workbench"></param>
        /// <param name="generatePutawayTaskProcess">上架任务分配</param>
        /// <param name="options"></param>
        public void Confirm(string workbench, IGeneratePutawayTaskProcess generatePutawayTaskProcess, WorkbenchOptions options = null)
        {
            //加单据锁
            using (var quantumLockManagerProxy = QuantumLockManagerProxy.GetQuantumLockManager(ReplenishmentWorkbenchOperationDesc.PutawayWorkbenchProcessing, workbench))
            {
                quantumLockManagerProxy.SetWhId(CommonMethod.GetWhGid(this.unity));
                quantumLockManagerProxy.Lock();
                UnitOfWorkWrap.ProhibitCommit();

                IPutawayTaskDetailWorkbenchService service = GetService();
                service.Init(workbench);
                service.SetOptions(options);

                // The process data is passed in before Confirm is called, so Confirm runs with the
                // data taken from the given allocation process.
                var dict = generatePutawayTaskProcess.GetProcessData();
                service.SetProcessData(dict);

                service.Confirm();
                this.Commit();
            }

        }


        /// <summary>The workbench service this application service drives.</summary>
        private IPutawayTaskDetailWorkbenchService GetService()
        {
            return this.unity.Resolve<IPutawayTaskDetailWorkbenchService>();
        }
    }
}
