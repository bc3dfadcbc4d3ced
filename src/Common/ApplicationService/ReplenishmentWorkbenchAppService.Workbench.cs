/*
 * Runs replenishment workbench operations on a batch of orders under a lock keyed by workbench.
 * Each method sets the current warehouse on the lock manager, takes the lock, calls ProhibitCommit
 * and preloads the order ids in one call. It then configures a workbench service with options and
 * workbench and points that service at each order in turn, with a single commit after the loop.
 * Enqueue locks under its own name, while every other method shares one lock name for the same
 * workbench. Because there is only one commit after the loop, an exception on any order leaves the
 * using block before the commit is reached.
 */
using Quantum.Applications.Process.GenerateData;
using Quantum.Framework.Application;
using Quantum.Framework.Infrastructure;
using Quantum.Framework.WebUI;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Options;
using SCM.WMS7.DTO.Workbench;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Workbench;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// 补货工作台应用层
    /// </summary>
    public class ReplenishmentWorkbenchAppService : SCM.WMS7.Service.Common.ApplicationService.AppServiceBase
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public ReplenishmentWorkbenchAppService(Quantum.Framework.IWmsWorkContext unity, Quantum.FrameWorkCore.EFEx.UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> unitOfWork, SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<SCM.WMS7.Model.Models.scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }

        /// <summary>
        /// Resolves the workbench service from the work context; each operation calls this once and
        /// drives that single instance through SetOptions, Init and SetOrderId.
        /// </summary>
        private IReplenishmentWorkbenchService GetService()
        {
            return Unity.Resolve<SCM.WMS7.Service.Common.Workbench.IReplenishmentWorkbenchService>();
        }

        public void Enqueue(string workbench, WorkbenchOptions options = null)
        {

            // This lock uses a different name from the other operations, keyed by the workbench,
            // with one retry.
            using (var lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<SCM.WMS7.DTO.Enum.ReplenishmentWorkbenchOperationDesc>("ReplenishmentWorkbenchEnqueue", workbench, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes, null, null))
            {
                lockManager.SetWhId(CommonMethod.GetWhGid(Unity)); // 先设置仓点
                lockManager.Lock();
                // ProhibitCommit is called before any service work; the only commit in this method
                // is the one after the loop.
                this.UnitOfWorkWrap.ProhibitCommit();
                var service = GetService();
                service.SetOptions(options);
                service.Init(workbench);
                // The ids to enqueue come from the service after Init, not from the caller, so
                // options and workbench must be set first.
                var orderIds = service.GetWaitingEnqueueOrderIds();
                // All ids are preloaded in one call before the loop; SetOrderId then selects each
                // order before Enqueue acts on it.
                this.Unity.Resolve<IReplenishmentPreLoadProcessor>().PreLoad(orderIds);
                foreach (var orderId in orderIds)
                {
                    service.SetOrderId(orderId);
                    service.Enqueue();
                }
                // 提交
                AppServiceCommon.Commit(this);
            }
        }

        public void Pending(string workbench, List<String> replenishmentIds, WorkbenchOptions options = null)
        {
            //加锁
            using (var lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<SCM.WMS7.DTO.Enum.ReplenishmentWorkbenchOperationDesc>("ReplenishmentWorkbenchProcessing", workbench, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes, null, null))
            {
                lockManager.SetWhId(CommonMethod.GetWhGid(Unity)); // 先设置仓点
                lockManager.Lock();
                this.UnitOfWorkWrap.ProhibitCommit();
                // Pending, Restart, Delete and Launch preload the caller's ids before resolving
                // the service, then run the same SetOrderId-and-act loop.
                this.Unity.Resolve<IReplenishmentPreLoadProcessor>().PreLoad(replenishmentIds);
                var service = GetService();
                service.SetOptions(options);
                service.Init(workbench);
                foreach (var replenishmentId in replenishmentIds)
                {
                    service.SetOrderId(replenishmentId);
                    service.Pending();
                }
                // 提交
                AppServiceCommon.Commit(this);
            }
        }

        public void Restart(string workbench, List<String> replenishmentIds, WorkbenchOptions options = null)
        {
            //加锁
            using (var lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<SCM.WMS7.DTO.Enum.ReplenishmentWorkbenchOperationDesc>("ReplenishmentWorkbenchProcessing", workbench, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes, null, null))
            {
                lockManager.SetWhId(CommonMethod.GetWhGid(Unity)); // 先设置仓点
                lockManager.Lock();
                this.UnitOfWorkWrap.ProhibitCommit();
                this.Unity.Resolve<IReplenishmentPreLoadProcessor>().PreLoad(replenishmentIds);
                var service = GetService();
                service.SetOptions(options);
                service.Init(workbench);
                foreach (var replenishmentId in replenishmentIds)
                {
                    service.SetOrderId(replenishmentId);
                    service.Restart();
                }
                // 提交
                AppServiceCommon.Commit(this);
            }
        }

        public void Delete(string workbench, List<String> replenishmentIds, WorkbenchOptions options = null)
        {
            //加锁
            using (var lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<SCM.WMS7.DTO.Enum.ReplenishmentWorkbenchOperationDesc>("ReplenishmentWorkbenchProcessing", workbench, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes, null, null))
            {
                lockManager.SetWhId(CommonMethod.GetWhGid(Unity)); // 先设置仓点
                lockManager.Lock();
                this.UnitOfWorkWrap.ProhibitCommit();
                this.Unity.Resolve<IReplenishmentPreLoadProcessor>().PreLoad(replenishmentIds);
                var service = GetService();
                service.SetOptions(options);
                service.Init(workbench);
                foreach (var replenishmentId in replenishmentIds)
                {
                    service.SetOrderId(replenishmentId);
                    service.Delete();
                }
                // 提交
                AppServiceCommon.Commit(this);
            }
        }

        public void Launch(string workbench, string locGroup, List<String> replenishmentIds, WorkbenchOptions options = null)
        {
            //加锁
            using (var lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<SCM.WMS7.DTO.Enum.ReplenishmentWorkbenchOperationDesc>("ReplenishmentWorkbenchProcessing", workbench, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes, null, null))
            {
                lockManager.SetWhId(CommonMethod.GetWhGid(Unity)); // 先设置仓点
                lockManager.Lock();
                this.UnitOfWorkWrap.ProhibitCommit();
                this.Unity.Resolve<IReplenishmentPreLoadProcessor>().PreLoad(replenishmentIds);
                var service = GetService();
                service.SetOptions(options);
                service.Init(workbench);
                foreach (var replenishmentId in replenishmentIds)
                {
                    service.SetOrderId(replenishmentId);
                    // Every order in the batch is launched into the same location group.
                    service.Launch(locGroup);
                }
                // 提交
                AppServiceCommon.Commit(this);
            }
        }

        public void Callout(string workbench, string locGroup, WorkbenchOptions options = null)
        {
            using (var lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<SCM.WMS7.DTO.Enum.ReplenishmentWorkbenchOperationDesc>("ReplenishmentWorkbenchProcessing", workbench, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes, null, null))
            {
                lockManager.SetWhId(CommonMethod.GetWhGid(Unity)); // 先设置仓点
                lockManager.Lock();
                this.UnitOfWorkWrap.ProhibitCommit();
                var service = GetService();
                // Here Init runs before SetOptions, unlike in Enqueue, Pending, Restart, Delete
                // and Launch; Confirm uses the same order as here.
                service.Init(workbench);
                service.SetOptions(options);
                // Callout gathers its ids itself, starting with the ReplenishmentIds of the
                // location group's tasks in 发放 status.
                var lodGroupTasks = service.GetReplenishments(locGroup, null, null, new SCM.WMS7.DTO.Enum.ReplenishmentWorkbenchStatus[] { SCM.WMS7.DTO.Enum.ReplenishmentWorkbenchStatus.发放 });
                // With no 发放 task in the group, the method throws a BusinessException with a
                // localised message before any order is touched, even if 补货 tasks exist.
                if (lodGroupTasks.Count == 0) throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("{0}[{1}]没有发放的任务"), Quantum.FrameWorkCore.WebUI.C.R("LOC_GROUP"), locGroup));
                var replenishmentIds = lodGroupTasks.SelectMany(n => n.ReplenishmentIds).ToList();

                // Tasks in 补货 status add their CalloutReplenishmentIds after the 发放 ids. For
                // example, 发放 tasks with ids [a, b] and [c] plus a 补货 task with callout ids [d]
                // give a, b, c, d, processed in that order. No de-duplication is done, so an id in
                // both lists is called out twice.
                lodGroupTasks = service.GetReplenishments(locGroup, null, null, new SCM.WMS7.DTO.Enum.ReplenishmentWorkbenchStatus[] { SCM.WMS7.DTO.Enum.ReplenishmentWorkbenchStatus.补货 });
                if (lodGroupTasks.Count > 0) replenishmentIds.AddRange(lodGroupTasks.SelectMany(n => n.CalloutReplenishmentIds).ToList());
                // The combined list is preloaded once, after both lookups.
                this.Unity.Resolve<IReplenishmentPreLoadProcessor>().PreLoad(replenishmentIds);
                foreach (var replenishmentId in replenishmentIds)
                {
                    service.SetOrderId(replenishmentId);
                    service.Callout(locGroup);
                }
                // 提交
                AppServiceCommon.Commit(this);
            }
        }

        /// <summary>
        /// The caller supplies generateReplenishmentQty, which produces the quantity for each
        /// replenishment id.
        /// </summary>
        public void Confirm(string workbench, List<String> replenishmentIds, IGenerateReplenishmentQtyProcessor generateReplenishmentQty, WorkbenchOptions options = null)
        {
            using (var lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<SCM.WMS7.DTO.Enum.ReplenishmentWorkbenchOperationDesc>("ReplenishmentWorkbenchProcessing", workbench, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes, null, null))
            {
                lockManager.SetWhId(CommonMethod.GetWhGid(Unity)); // 先设置仓点
                lockManager.Lock();
                this.UnitOfWorkWrap.ProhibitCommit();
                this.Unity.Resolve<IReplenishmentPreLoadProcessor>().PreLoad(replenishmentIds);
                var service = GetService();
                service.Init(workbench);
                service.SetOptions(options);
                foreach (var replenishmentId in replenishmentIds)
                {
                    // The quantity is computed per order before SetOrderId and then passed to
                    // Confirm for that order.
                    var replenishmentQty = generateReplenishmentQty.GetProcessData(replenishmentId);
                    service.SetOrderId(replenishmentId);
                    service.Confirm(replenishmentQty);
                }
                // 提交
                AppServiceCommon.Commit(this);
            }
        }
    }
}
