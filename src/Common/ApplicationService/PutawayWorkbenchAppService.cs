/*
 * Drives the putaway workbench service for order-level actions: enqueuing waiting orders, pending,
 * restarting, deleting, returning locations and completing. Every public method takes a workbench
 * lock scoped to the current warehouse and resolves the service. It then sets options, calls Init,
 * points the service at one or more orders, runs one action and calls Commit. All of this happens
 * before the using block disposes the lock proxy.
 */
using FunctionStatusProxyService;
using SCM.WMS7.Service;
using AutoMapper;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Models;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Lib.Utilities;
using SCM.Contract.LockManager;
using SCM.WMS7.DTO.Base;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Options;
using SCM.WMS7.Service.Common.Workbench;
using SCM.WMS7.Service.Lib;
using System.Collections.Generic;
using SCM.WMS7.Service.Common.EFEx;
using Autofac;
using Quantum.Framework.Infrastructure;
using SCM.Contract.WMS7.CommonMethod;
using SCM.WMS7.Service.Common.BusinessApiCommon;
using SCM.Contract.LockManager.Enum;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public partial class PutawayWorkbenchAppService : AppServiceBase
    {
        /// <summary>
        /// Dependencies pass straight to AppServiceBase; this file adds no state of its own.
        /// </summary>
        public PutawayWorkbenchAppService
        (
            Quantum.Framework.IWmsWorkContext unity,
            UnitOfWork<scmwmsContext> unitOfWork,
            UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap
        ) : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }

        /// <summary>
        /// 入队
        /// </summary>
        /// <param name="workbench">作业台类型</param>
        /// <param name="options">作业台参数</param>
        public void Enqueue(string workbench, WorkbenchOptions options = null)
        {
            // Enqueue locks under its own enqueue descriptor. Its lock key therefore differs from
            // the processing key that the other actions share for the same workbench.
            using (var quantumLockManagerProxy = QuantumLockManagerProxy.GetQuantumLockManager(PutawayWorkbenchOperationDesc.PutawayWorkbenchEnqueue, workbench))
            {
                quantumLockManagerProxy.SetWhId(CommonMethod.GetWhGid(this.unity));
                quantumLockManagerProxy.Lock();

                // Every method in this file calls SetOptions before Init, the reverse of the order
                // used by the task workbench service.
                var service = GetService();
                service.SetOptions(options);
                service.Init(workbench);
                // CheckExist runs before the waiting ids are read. If it throws, nothing is
                // enqueued or committed.
                service.CheckExist();
                var orderIds =service.GetWaitingEnqueueOrderIds();
                // Each waiting id is set on the same service instance before Enqueue. With ids
                // [r1, r2] the service enqueues r1 and then r2; with none, it commits without
                // enqueuing anything.
                foreach (var orderId in orderIds)
                {
                    service.SetOrderId(orderId);
                    service.Enqueue();
                }
                this.Commit();
            }


        }

        /// <summary>
        /// Runs Pending for one receipt through the IWorkbenchService view of the resolved service.
        /// </summary>
        public void Pending(string workbench,string receiptId, WorkbenchOptions options = null)
        {
            using (var quantumLockManagerProxy = QuantumLockManagerProxy.GetQuantumLockManager(PutawayWorkbenchOperationDesc.PutawayWorkbenchProcessing, workbench))
            {
                quantumLockManagerProxy.SetWhId(CommonMethod.GetWhGid(this.unity));
                quantumLockManagerProxy.Lock();

                // Because of the explicit cast, SetOptions, Init, SetOrderId and Pending are all
                // called through IWorkbenchService. If the resolved object did not implement that
                // interface, the cast would throw InvalidCastException before any work.
                var service = (IWorkbenchService)GetService();
                service.SetOptions(options);
                service.Init(workbench);
                service.SetOrderId(receiptId);
                service.Pending();

                this.Commit();
            }
        }

        /// <summary>
        /// Follows the same sequence as Pending, ending in Restart for the one receipt.
        /// </summary>
        public void Restart(string workbench, string receiptId, WorkbenchOptions options = null)
        {
            using (var quantumLockManagerProxy = QuantumLockManagerProxy.GetQuantumLockManager(PutawayWorkbenchOperationDesc.PutawayWorkbenchProcessing, workbench))
            {
                quantumLockManagerProxy.SetWhId(CommonMethod.GetWhGid(this.unity));
                quantumLockManagerProxy.Lock();

                var service = (IWorkbenchService)GetService();
                service.SetOptions(options);
                service.Init(workbench);
                service.SetOrderId(receiptId);
                service.Restart();

                this.Commit();
            }
        }

        /// <summary>
        /// Follows the same sequence as Pending, ending in Delete for the one receipt; the deletion
        /// is committed before the lock proxy is disposed.
        /// </summary>
        public void Delete(string workbench, string receiptId, WorkbenchOptions options = null)
        {
            using (var quantumLockManagerProxy = QuantumLockManagerProxy.GetQuantumLockManager(PutawayWorkbenchOperationDesc.PutawayWorkbenchProcessing, workbench))
            {
                quantumLockManagerProxy.SetWhId(CommonMethod.GetWhGid(this.unity));
                quantumLockManagerProxy.Lock();

                var service = (IWorkbenchService)GetService();
                service.SetOptions(options);
                service.Init(workbench);
                service.SetOrderId(receiptId);
                service.Delete();

                this.Commit();
            }

        }

        /// <summary>
        /// Calls PartReturnLocation with the same locGroup on each receipt in turn, using one
        /// service instance, then commits them all together. An empty list commits without calling
        /// PartReturnLocation.
        /// </summary>
        public void ReturnLocation(string workbench, List<string> receiptIds, string locGroup, WorkbenchOptions options = null)
        {
            using (var quantumLockManagerProxy = QuantumLockManagerProxy.GetQuantumLockManager(PutawayWorkbenchOperationDesc.PutawayWorkbenchProcessing, workbench))
            {
                quantumLockManagerProxy.SetWhId(CommonMethod.GetWhGid(this.unity));
                quantumLockManagerProxy.Lock();

                var service = GetService();
                service.SetOptions(options);
                service.Init(workbench);
                foreach (var receiptId in receiptIds)
                {
                    service.SetOrderId(receiptId);
                    service.PartReturnLocation(locGroup);
                }
                this.Commit();
            }
        }

        /// <summary>
        /// 订单完成
        /// </summary>
        /// <param name="workbench"></param>
        /// <param name="receiptId"></param>
        /// <param name="options"></param>
        public void Complete(string workbench, string receiptId, WorkbenchOptions options = null)
        {
            // Complete uses the processing descriptor, so for a given workbench it shares one lock
            // key with Pending, Restart, Delete and ReturnLocation.
            using (var quantumLockManagerProxy = QuantumLockManagerProxy.GetQuantumLockManager(PutawayWorkbenchOperationDesc.PutawayWorkbenchProcessing, workbench))
            {
                quantumLockManagerProxy.SetWhId(CommonMethod.GetWhGid(this.unity));
                quantumLockManagerProxy.Lock();

                var service = GetService();
                service.SetOptions(options);
                service.Init(workbench);
                service.SetOrderId(receiptId);
                service.Complete();

                this.Commit();
            }
        }

        /// <summary>The workbench service this application service drives.</summary>
        private IPutawayWorkbenchService GetService()
        {
            return this.unity.Resolve<IPutawayWorkbenchService>();
        }
    }
}
