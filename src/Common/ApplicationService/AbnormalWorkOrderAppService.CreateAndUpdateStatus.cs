/*
 * Creates and deletes abnormal work orders and moves them through their status lifecycle via
 * IAbnormalWorkOrderService, using the work context, unit of work and wrap inherited from
 * AppServiceBase. Creation locks on the source order id. Most batch methods process each item in
 * its own commit and collect one SyncResult per item, while CreateOrderWhole queues every order
 * under one ProhibitCommit and commits once. Status changes go through GenerateUpdateStatus,
 * CheckUpdateStatus and GetOpration, which decide which transitions are allowed, which status
 * value reaches the service and which operation is logged.
 */
using Quantum.Framework;
using Quantum.Framework.Message.MessageContent;
using Quantum.FrameWorkCore.Log;
using SCM.Contract.Message;
using SCM.Contract.Message.Vo;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO.CustomsDeclaration.QUARETOR;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class AbnormalWorkOrderAppService : AppServiceBase
    {
        public AbnormalWorkOrderAppService(IWmsWorkContext unity, Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }

        /// <summary>
        /// On failure, pending changes are discarded and the exception is logged and rethrown,
        /// so the caller sees the error.
        /// </summary>
        public void Create(AbnormalWorkOrderEditDTO abnormalOrder)
        {
            try
            {
                // The service is resolved inside the try, so a resolution failure is also reset,
                // logged and rethrown.
                var abnormalOrderService = Unity.Resolve<IAbnormalWorkOrderService>();
                // The lock is named Create and keyed by SOURCE_ORDER_ID, the same key that
                // CreateOrders and CreateOrderWhole use. Two creations for one source order in a
                // warehouse therefore request the same lock.
                using (var QuantumLockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Create", abnormalOrder.SOURCE_ORDER_ID))
                {
                    QuantumLockManager.SetWhId(CommonMethod.GetWhGid(Unity));
                    QuantumLockManager.Lock();
                    //操作数据
                    UnitOfWorkWrap.ProhibitCommit();
                    abnormalOrderService.Create(abnormalOrder);
                    UnitOfWorkWrap.ResetCommit();
                    this.Commit();
                }
            }
            catch (Exception ex)
            {
                // Reset runs for any failure in the try, including one raised by Commit itself.
                UnitOfWorkWrap.Reset();
                LogEx.LogInfo("AbnormalWorkOrderAppService."+ nameof(Create) + ":" + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(ex, false));
                throw;
            }
        }

        /// <summary>
        /// Each order is locked, created with its details and committed separately. A failure calls
        /// Reset and records N with the message, but unlike the delete methods it is not logged.
        /// Results match abnormalOrders by position.
        /// </summary>
        public List<SCM.WMS7.DTO.Other.SyncResult> CreateOrders(List<CreateAbnormalWorkOrderDTO> abnormalOrders)
        {
            var abnormalOrderService = Unity.Resolve<IAbnormalWorkOrderService>();
            List<SCM.WMS7.DTO.Other.SyncResult> results = new List<SCM.WMS7.DTO.Other.SyncResult>();
            foreach (var order in abnormalOrders)
            {
                try
                {
                    // The using block sits inside the try, so the lock is released before the
                    // catch runs Reset.
                    using (var QuantumLockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Create", order.abnormalOrder.SOURCE_ORDER_ID))
                    {
                        QuantumLockManager.SetWhId(CommonMethod.GetWhGid(Unity));
                        QuantumLockManager.Lock();
                        //操作数据
                        UnitOfWorkWrap.ProhibitCommit();
                        var guidId = abnormalOrderService.Create(order.abnormalOrder);
                        // Details are optional, and a null or empty list creates only the order.
                        if (order.abnormalOrderDetail != null && order.abnormalOrderDetail.Count > 0)
                        {
                            //明细LINE_ID自生成
                            int i = 1;
                            // Every detail gets the new order's id and a LINE_ID numbered from 1
                            // in list order, replacing any incoming value. For example, three
                            // details get 1, 2 and 3.
                            foreach (var detail in order.abnormalOrderDetail)
                            {
                                detail.ABNORMAL_WORK_ORDER_ID = guidId;
                                detail.LINE_ID = i++;
                                abnormalOrderService.CreateDetail(detail);
                            }
                        }
                        // Commit receives AppServiceCommon.SendMessage as a callback instead of
                        // sending the message here.
                        this.Commit(()=>AppServiceCommon.SendMessage(Unity));
                        results.Add(new SCM.WMS7.DTO.Other.SyncResult() { IS_OK = "Y" });
                    }
                }
                catch (Exception ex)
                {
                    UnitOfWorkWrap.Reset();
                    results.Add(new SCM.WMS7.DTO.Other.SyncResult() { IS_OK = "N", ERROR_MSG=ex.Message });
                }
            }
            return results;
        }
        /// <summary>
        /// All orders share one ProhibitCommit span and one Commit at the end. An exception from
        /// any order propagates to the caller before that Commit is reached, and no per-order
        /// results are returned.
        /// </summary>
        public void CreateOrderWhole(List<CreateAbnormalWorkOrderDTO> abnormalOrders)
        {
            var abnormalOrderService = Unity.Resolve<IAbnormalWorkOrderService>();
            UnitOfWorkWrap.ProhibitCommit();
            foreach (var order in abnormalOrders)
            {
                using (var QuantumLockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Create", order.abnormalOrder.SOURCE_ORDER_ID))
                {
                    QuantumLockManager.SetWhId(CommonMethod.GetWhGid(Unity));
                    QuantumLockManager.Lock();
                    //操作数据
                    var guidId = abnormalOrderService.Create(order.abnormalOrder);
                    // An order whose detail list StringHelper.IsEmpty reports as empty skips
                    // numbering. The continue still leaves the using block, so that order's lock
                    // is released.
                    if (StringHelper.IsEmpty(order.abnormalOrderDetail))
                    {
                        continue;
                    }
                    //明细LINE_ID自生成
                    int i = 1;
                    // LINE_ID restarts at 1 for each order.
                    foreach (var detail in order.abnormalOrderDetail)
                    {
                        detail.ABNORMAL_WORK_ORDER_ID = guidId;
                        detail.LINE_ID = i++;
                        abnormalOrderService.CreateDetail(detail);
                    }
                }
            }
            this.Commit(()=>AppServiceCommon.SendMessage(Unity));
        }

        /// <summary>
        /// Each id is handled in its own commit, and the order's details are deleted before the
        /// order. A failure calls Reset, records N with the message and logs the exception as JSON
        /// before moving on to the next id.
        /// </summary>
        public List<SCM.WMS7.DTO.Other.SyncResult> DeleteAsPossible(List<string> ids)
        {
            var abnormalOrderService = Unity.Resolve<IAbnormalWorkOrderService>();
            List<SCM.WMS7.DTO.Other.SyncResult> results = new List<SCM.WMS7.DTO.Other.SyncResult>();
            foreach (var id in ids)
            {
                try
                {
                    UnitOfWorkWrap.ProhibitCommit();
                    var order = abnormalOrderService.GetDetails(id);
                    abnormalOrderService.DeleteDetails(id);
                    abnormalOrderService.Delete(id);
                    UnitOfWorkWrap.ResetCommit();
                    this.Commit();
                    results.Add(new SCM.WMS7.DTO.Other.SyncResult() { IS_OK = "Y" });
                }
                catch (Exception ex)
                {
                    UnitOfWorkWrap.Reset();
                    results.Add(new SCM.WMS7.DTO.Other.SyncResult() { IS_OK = "N", ERROR_MSG = ex.Message });
                    LogEx.LogInfo("AbnormalWorkOrderAppService.DeleteAsPossible:" + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(ex, false));
                }
            }

            return results;
        }

        /// <summary>
        /// Deletes single detail rows by their guid, with one commit per row. Results and failures
        /// are handled the same way as in DeleteAsPossible.
        /// </summary>
        public List<SCM.WMS7.DTO.Other.SyncResult> DeleteDetailsAsPossible(List<string> guidIds)
        {
            var abnormalOrderService = Unity.Resolve<IAbnormalWorkOrderService>();
            List<SCM.WMS7.DTO.Other.SyncResult> results = new List<SCM.WMS7.DTO.Other.SyncResult>();
            foreach (var guidId in guidIds)
            {
                try
                {
                    UnitOfWorkWrap.ProhibitCommit();
                    var orderDetail = abnormalOrderService.GetDetail(guidId);
                    abnormalOrderService.DeleteDetail(guidId);
                    UnitOfWorkWrap.ResetCommit();
                    this.Commit();
                    results.Add(new SCM.WMS7.DTO.Other.SyncResult() { IS_OK = "Y" });
                }
                catch (Exception ex)
                {
                    UnitOfWorkWrap.Reset();
                    results.Add(new SCM.WMS7.DTO.Other.SyncResult() { IS_OK = "N", ERROR_MSG = ex.Message });
                    LogEx.LogInfo("AbnormalWorkOrderAppService.DeleteDetailsAsPossible:" + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(ex, false));
                }
            }
            return results;
        }


        /// <summary>
        /// currentStatus is the target status, and isForward chooses between advancing and undoing.
        /// The value sent to the service is computed once before the loop, so if decimal.Parse
        /// fails on it, the method throws before any id is processed. SendMessage is called once
        /// after the loop whatever the per-id outcomes, even for an empty list.
        /// </summary>
        public List<SCM.WMS7.DTO.Other.SyncResult> UpdateStatusAsPossible(List<string> ids,string currentStatus,bool isForward)
        {
            var abnormalOrderService = Unity.Resolve<IAbnormalWorkOrderService>();
            List<SCM.WMS7.DTO.Other.SyncResult> results = new List<SCM.WMS7.DTO.Other.SyncResult>();
            var updateStatus = GenerateUpdateStatus(currentStatus, isForward);
            foreach (var id in ids)
            {
                try
                {
                    UnitOfWorkWrap.ProhibitCommit();
                    var order = abnormalOrderService.Get(id);
                    // The order is validated against its stored status before that status is
                    // overwritten on the next line.
                    CheckUpdateStatus(order, currentStatus, isForward);
                    // The mapped DTO therefore carries the target status, while updateStatus is
                    // passed to the service separately.
                    order.ABNORMAL_STATUS_SC = currentStatus;
                    var orderDTO = WmsAutoMapper.Mapper.Map<SCM.WMS7.Model.Models.abnormal_work_order, AbnormalWorkOrderEditDTO>(order);
                    abnormalOrderService.UpdateStatus(orderDTO, decimal.Parse(updateStatus), isForward, GetOpration(order, currentStatus, isForward));
                    UnitOfWorkWrap.ResetCommit();
                    this.Commit();
                    results.Add(new SCM.WMS7.DTO.Other.SyncResult() { IS_OK ="Y" });
                }
                catch (Exception ex)
                {
                    UnitOfWorkWrap.Reset() ;
                    results.Add(new SCM.WMS7.DTO.Other.SyncResult() { IS_OK = "N", ERROR_MSG = ex.Message });
                    LogEx.LogInfo("AbnormalWorkOrderAppService.UpdateStatusAsPossible:" + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(ex, false));
                }
            }
            abnormalOrderService.SendMessage();
            return results;
        }

        /// <summary>
        /// Forward returns the target unchanged. Backward returns the status being left: a target
        /// of CloseCase gives Close (undoing a close), and any other target gives CloseCase
        /// (undoing a close case, for example with target New).
        /// </summary>
        private string GenerateUpdateStatus(string currentStatus,bool isForward)
        {
            if (isForward)
            {
                return currentStatus;
            }
            else
            {
                if (currentStatus == AbnormalStatus.CloseCase)
                {
                    return AbnormalStatus.Close;
                }
                return AbnormalStatus.CloseCase;
            }
        }

        /// <summary>
        /// Starts from New and overrides it for four transitions. Forward to CloseCase gives
        /// CloseCase, and forward to Close gives Close. Backward to CloseCase gives CancelClose,
        /// and backward to New gives CancelCloseCase. Any other combination stays New.
        /// </summary>
        private SCM.WMS7.Service.OperationLog.Operation GetOpration(abnormal_work_order order, string currentStatus, bool isForward)
        {
            SCM.WMS7.Service.OperationLog.Operation operation = SCM.WMS7.Service.OperationLog.Operation.New;
            if (isForward && currentStatus == AbnormalStatus.CloseCase)
            {
                operation = SCM.WMS7.Service.OperationLog.Operation.CloseCase;
            }
            if (isForward && currentStatus == AbnormalStatus.Close)
            {
                operation = SCM.WMS7.Service.OperationLog.Operation.Close;
            }
            if (!isForward)
            {
                if (currentStatus == AbnormalStatus.CloseCase)
                {
                    operation = SCM.WMS7.Service.OperationLog.Operation.CancelClose;
                }
                else if (currentStatus == AbnormalStatus.New)
                {
                    operation = SCM.WMS7.Service.OperationLog.Operation.CancelCloseCase;
                }
            }
            return operation;
        }

        /// <summary>
        /// Allows forward New to CloseCase and CloseCase to Close, and backward Close to CloseCase
        /// and CloseCase to New, throwing BusinessException when a checked transition does not
        /// match. A missing order always throws, and target statuses outside these four cases pass
        /// without checks.
        /// </summary>
        private void CheckUpdateStatus(abnormal_work_order order, string currentStatus, bool isForward)
        {
            if (order == null)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("{0} 不存在或已删除"), Quantum.FrameWorkCore.WebUI.C.R("ABNORMAL_WORK_ORDER_ID")));
            }
            if (isForward)
            {
                if (currentStatus == AbnormalStatus.CloseCase && order.ABNORMAL_STATUS_SC != AbnormalStatus.New)
                {
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("{0}[{1}]实际处理日期和处理人有值,状态是开放,且处理状态为已处理时 才允许结案"), Quantum.FrameWorkCore.WebUI.C.R("ABNORMAL_WORK_ORDER_ID"),order.ABNORMAL_WORK_ORDER_ID));
                }
                if (currentStatus == AbnormalStatus.Close && order.ABNORMAL_STATUS_SC != AbnormalStatus.CloseCase)
                {
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("{0}[{1}]状态不是结案，不允许关闭"), Quantum.FrameWorkCore.WebUI.C.R("ABNORMAL_WORK_ORDER_ID"), order.ABNORMAL_WORK_ORDER_ID));
                }
            }
            else
            {
                if (currentStatus == AbnormalStatus.CloseCase && order.ABNORMAL_STATUS_SC != AbnormalStatus.Close)
                {
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("{0}[{1}]状态不是关闭，不允许撤销关闭"), Quantum.FrameWorkCore.WebUI.C.R("ABNORMAL_WORK_ORDER_ID"), order.ABNORMAL_WORK_ORDER_ID));
                }
                if (currentStatus == AbnormalStatus.New && order.ABNORMAL_STATUS_SC != AbnormalStatus.CloseCase)
                {
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("{0}[{1}]状态不是结案，不允许撤销结案"), Quantum.FrameWorkCore.WebUI.C.R("ABNORMAL_WORK_ORDER_ID"), order.ABNORMAL_WORK_ORDER_ID));
                }
            }
        }

        /// <summary>
        /// Sends through AppServiceCommon.SendMessage with this service's Unity, the same call that
        /// CreateOrders and CreateOrderWhole pass to Commit. CommonCloseCase below does the same.
        /// </summary>
        void CommonClose()
        {
            AppServiceCommon.SendMessage(this.Unity);
        }

        void CommonCloseCase()
        {
            AppServiceCommon.SendMessage(this.Unity);
        }
    }
}
