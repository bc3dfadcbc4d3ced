/*
 * Revokes final inspection (FQC) or weighing for cases, closes and reopens tally work orders, and
 * provides status checks shared by these operations. Most members depend on state loaded by
 * Init(workOrderId), such as _tallyWorkOrder, TallyWorkOrder, TallyWorkPackingPlans,
 * TallyWorkOrderDetails, TallyWorkStatuss and _processQty, so Init and CheckExist must come first.
 * The revoke methods group cases by work order, lock every case and then each work order, check
 * the packing plans' statuses, and run the revoke in one transaction per work order with operation
 * logging. CloseTallyWorkOrder and CancelCloseTallyWorkOrder report failures in a SyncResult
 * instead of throwing. OperateWorkOrderById moves a whole work order, with its plans and details,
 * to one status.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using static SCM.WMS7.Service.FunctionStatusProxyService.QuantumLockManagerProxy;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 检品作业单表服务
    /// </summary>
    public partial class LorrovexService : BaseService, ILorrovexService
    {
        /// <summary>
        /// 撤销复检
        /// </summary>
        /// <param name="caseIds"></param>
        /// <returns></returns>
        public List<SyncResult> RevokeFQCByCase(List<string> caseIds)
        {
            // Results from every work order processed are gathered here and returned only if all
            // of them succeed.
            var syncResults = new List<SyncResult>();
            // The dictionary is keyed by work order id. Each value maps parent packing-plan rows
            // (Keys) to their child rows (Values), built from the given cases for the FQC status.
            var dic = BuildPlanDicByParentCaseID(caseIds, TallyWorkStatus.FQC);
            if (dic == null || !dic.Any())
                throw new BusinessException(C.R("NO_DATA"));

            // All case locks are taken on this one proxy, each with NoWait, before any work order
            // is touched.
            using (var lockManagerProxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("RevokeFQC", "",
                           null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes))
            {
                lockManagerProxy.SetWhId(CommonMethod.GetWhGid(_unity));
                foreach (var containerId in caseIds)
                {
                    lockManagerProxy.Init(containerId, null, LockCondition.NoWait);
                    lockManagerProxy.Lock();
                }

                var workOrderId = string.Empty;
                foreach (var item in dic)
                {
                    workOrderId = item.Key;

                    // Takes a second lock per work order under the same "RevokeFQC" name, keyed by
                    // the work order id.
                    using (var lockManagerProxy2 = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("RevokeFQC", workOrderId,
                               null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes))
                    {
                        lockManagerProxy2.SetWhId(CommonMethod.GetWhGid(_unity));
                        lockManagerProxy2.Lock();

                        // Loads the state of this work order, and CheckExist throws when no work
                        // order was found.
                        Init(workOrderId);
                        CheckExist();

                        // The begin log serializes TallyWorkOrder as it was before the revoke.
                        SaveBeginEventLog(WorkOrderPreEventCode.WORK_ORDER_PRE_REVOKE_FQC);

                        // Both partly inspected and fully inspected plans may be revoked.
                        var statusArr = new List<int>()
                        {
                            TallyWorkStatus.PartFQC,
                            TallyWorkStatus.FQC
                        };
                        // 工单下打包记录集合
                        var details = new List<tally_work_packing_plan>();
                        // 父箱级打包记录集合
                        details.AddRange(item.Value.Keys);
                        // 子箱集合
                        details.AddRange(item.Value.Values.SelectMany(s => s));
                        // 检查打包记录箱码状态
                        CheckPlanDetailStatus(details, statusArr.ToArray());
                        // The status check just above runs before this transaction, so a plan in
                        // another status throws without any database change.
                        using (var transaction = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
                        {
                            try
                            {
                                // Revokes the parent and child plans of this work order only.
                                var syncResultsItem = RevokeFQC(item.Value, statusArr);
                                syncResults.AddRange(syncResultsItem);
                                // Parent-level and child-level case ids are logged as separate
                                // operations. The child entry passes the extra arguments with the
                                // last flag false.
                                var parentIdStr = GetCaseIdStr(syncResultsItem, details, true);
                                if (!string.IsNullOrEmpty(parentIdStr))
                                {

                                    AddTallyWorkOrderOperation(workOrderId, "{1}{2}:" + parentIdStr, TallyWorkOrderOperation.Revoke_Tally_Work_Order_FQC + ",CASE_ID");
                                }

                                var containerIdStr = GetCaseIdStr(syncResultsItem, details, false);
                                if (!string.IsNullOrEmpty(containerIdStr))
                                {

                                    AddTallyWorkOrderOperation(workOrderId, "{1}{2}:" + containerIdStr, TallyWorkOrderOperation.Revoke_Tally_Work_Order_FQC + ",CASE_ID", "", false, "", false);
                                }

                                // _processQty defaults to 0 when Init left it null.
                                UpdateWorkOrder(TallyWorkStatus.FQC, _processQty ?? 0);

                                // The tracked changes are flushed first, then the transaction that
                                // covers this work order is committed.
                                _unitofWork.Commit(true);
                                transaction.Commit();
                            }
                            catch (Exception exception)
                            {
                                _unitofWork.Reset();
                                transaction.Rollback();
                                // After rollback, a failure operation is logged for every case id
                                // of this work order, with the last flag true.
                                AddTallyWorkOrderOperation(workOrderId, "{1}{2}:" + string.Join(',', details.Select(c => c.CASE_ID).ToList()), TallyWorkOrderOperation.Revoke_Tally_Work_Order_FQC + ",CASE_ID", "", false, "", true);

                                // Work orders already committed in earlier iterations stay
                                // committed, but the results collected so far are not returned.
                                throw new BusinessException(exception.Message ?? "");
                            }
                        }
                    }

                    // A failing after-log is only written to the error log and does not stop the
                    // remaining work orders.
                    try
                    {
                        // 保存作业单日志(PC)
                        SaveAfterEventLog(WorkOrderEventCode.WORK_ORDER_REVOKE_FQC);
                    }
                    catch (Exception ex)
                    {
                        LogEx.LogError(ex);
                    }
                }
            }

            return syncResults;
        }

        /// <summary>
        /// 保存操作工单日志
        /// </summary>
        /// <param name="eventCode"></param>
        private void SaveBeginEventLog(string eventCode)
        {
            // 保存操作工单日志
            MessageTool.SaveBeginEventLog("WMS", eventCode, JsonConvert.JsonSerializer(TallyWorkOrder), UserContext.GetLoginUser(), UserContext.GetUserSessionID());
        }

        /// <summary>
        /// 保存操作工单日志
        /// </summary>
        /// <param name="eventCode"></param>
        private void SaveAfterEventLog(string eventCode)
        {
            // 保存操作工单日志
            MessageTool.SaveEventLog("WMS", eventCode, JsonConvert.JsonSerializer(TallyWorkOrder), UserContext.GetLoginUser(), UserContext.GetUserSessionID());
        }

        /// <summary>
        /// 撤销称重
        /// </summary>
        /// <param name="caseIds"></param>
        /// <returns></returns>
        public List<SyncResult> RevokeWeightByCase(List<string> caseIds)
        {
            // Follows the same lock, check and transaction steps as RevokeFQCByCase, using the
            // weighing statuses and without begin or after event logs.
            var syncResults = new List<SyncResult>();
            var dic = BuildPlanDicByParentCaseID(caseIds, TallyWorkStatus.Weigh);
            if (dic == null || !dic.Any())
                throw new BusinessException(C.R("NO_DATA"));

            using (var lockManagerProxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("RevokeWeight", "",
                       null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes))
            {

                lockManagerProxy.SetWhId(CommonMethod.GetWhGid(_unity));
                foreach (var containerId in caseIds)
                {
                    // Each case is locked with NoWait before any work order is processed.
                    lockManagerProxy.Init(containerId, null, LockCondition.NoWait);
                    lockManagerProxy.Lock();
                }

                var workOrderId = string.Empty;
                foreach (var item in dic)
                {
                    workOrderId = item.Key;

                    using (var lockManagerProxy2 = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("RevokeWeight", workOrderId,
                               null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes))
                    {
                        lockManagerProxy2.SetWhId(CommonMethod.GetWhGid(_unity));
                        lockManagerProxy2.Lock();

                        Init(workOrderId);
                        CheckExist();

                        var statusArr = new List<int>()
                        {
                            TallyWorkStatus.PartWeigh,
                            TallyWorkStatus.Weigh,
                        };
                        // 工单下打包记录集合
                        var details = new List<tally_work_packing_plan>();
                        // 父箱级打包记录集合
                        details.AddRange(item.Value.Keys);
                        // 子箱集合
                        details.AddRange(item.Value.Values.SelectMany(s => s));
                        // 检查打包记录箱码状态
                        CheckPlanDetailStatus(details, statusArr.ToArray());

                        using (var transaction = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
                        {
                            try
                            {
                                // Revokes weighing for the parent and child plans of this work
                                // order only.
                                var syncResultsItem = RevokeWeight(item.Value, statusArr);
                                syncResults.AddRange(syncResultsItem);
                                var parentIdStr = GetCaseIdStr(syncResultsItem, details, true);
                                if (!string.IsNullOrEmpty(parentIdStr))
                                {
                                    AddTallyWorkOrderOperation(workOrderId, "{1}{2}:" + parentIdStr, TallyWorkOrderOperation.Revoke_Tally_Work_Order_Weight + ",CASE_ID");
                                }

                                var containerIdStr = GetCaseIdStr(syncResultsItem, details, false);
                                if (!string.IsNullOrEmpty(containerIdStr))
                                {
                                    AddTallyWorkOrderOperation(workOrderId, "{1}{2}:" + containerIdStr, TallyWorkOrderOperation.Revoke_Tally_Work_Order_Weight + ",CASE_ID", "", false, "", false);
                                }

                                // Returns the work order to the weighing step, with _processQty
                                // defaulting to 0.
                                UpdateWorkOrder(TallyWorkStatus.Weigh, _processQty ?? 0);
                                _unitofWork.Commit(true);
                                transaction.Commit();
                            }
                            catch (Exception exception)
                            {
                                _unitofWork.Reset();
                                transaction.Rollback();
                                AddTallyWorkOrderOperation(workOrderId, "{1}{2}:" + string.Join(',', details.Select(c => c.CASE_ID).ToList()), TallyWorkOrderOperation.Revoke_Tally_Work_Order_Weight + ",CASE_ID", "", false, "", true);

                                // Earlier work orders stay committed when a later one fails.
                                throw new BusinessException(exception.Message ?? "");
                            }
                        }
                    }
                }
            }

            return syncResults;
        }


        /// <summary>
        /// 检查装运单号是否存在
        /// </summary>
        /// <param name="shippingOrderId"></param>
        private void CheckShippingOrderExists(string shippingOrderId)
        {
            // A null or empty shipping order id throws.
            if (string.IsNullOrEmpty(shippingOrderId))
            {
                throw new BusinessException(string.Format(C.R(""), _tallyWorkOrder.WORK_ORDER_ID));
            }
        }


        #region 工具方法
        /// <summary>
        /// 关闭工单
        /// </summary>
        /// <returns></returns>
        public SyncResult CloseTallyWorkOrder(string tallyWorkId)
        {
            // The result starts as a failure and becomes "Y" only after the commit succeeds.
            // Exceptions are stored in ERROR_MSG and not rethrown.
            var syncResult = new SyncResult
            {
                IS_OK = "N",
                DATA_ID = tallyWorkId
            };

            try
            {
                Init(tallyWorkId);
                CheckExist();

                // With no arguments, this rejects only a work order that is already closed.
                CheckOrderStatus();

                // 更改工单状态
                _tallyWorkOrder.WORK_STATUS = CommonStatus.Closed;
                AutoFillModelData(_tallyWorkOrder);
                _repo.Update(_tallyWorkOrder);

                // WORK_STATUS has just been set to Closed, so this finds the Closed status row.
                var itemTallyWorkStatus = TallyWorkStatuss.FirstOrDefault(p => p.STATUS == _tallyWorkOrder.WORK_STATUS);
                if (itemTallyWorkStatus != null)
                {
                    itemTallyWorkStatus.EXECUTE_BY = LoginUser.UserID;
                    itemTallyWorkStatus.EXECUTE_B_DATE = DateTime.Now;
                    itemTallyWorkStatus.EXECUTE_E_DATE = DateTime.Now;

                    AutoFillModelData(itemTallyWorkStatus);
                    _repo.Update(itemTallyWorkStatus);
                }

                // 新增操作日志
                AddTallyWorkOrderOperation(tallyWorkId, string.Empty, TallyWorkOrderOperation.Tally_Work_Order_Close);

                // There is no explicit database transaction here, and Commit(true) writes the
                // order, the status row and the log together.
                _unitofWork.Commit(true);

                syncResult.IS_OK = "Y";
            }
            catch (Exception ex)
            {
                _unitofWork.Reset();
                // Resets first, so the failure operation log is not mixed with the changes that
                // were discarded.
                AddTallyWorkOrderOperation(tallyWorkId, string.Empty, TallyWorkOrderOperation.Tally_Work_Order_Close, "", false, "", true);
                // 返回失败结果
                syncResult.ERROR_MSG = ex.Message;
            }

            return syncResult;
        }

        /// <summary>
        /// 取消关闭工单
        /// </summary>
        /// <param name="tallyWorkId"></param>
        /// <returns></returns>
        public SyncResult CancelCloseTallyWorkOrder(string tallyWorkId)
        {
            // Follows the same pattern as closing: any error is returned in ERROR_MSG rather than
            // thrown.
            var sync = new SyncResult { IS_OK = "N", DATA_ID = tallyWorkId };
            try
            {
                Init(tallyWorkId);
                CheckExist();

                // Only a closed work order can be reopened.
                if (!_tallyWorkOrder.WORK_STATUS.Equals(CommonStatus.Closed))
                    throw new BusinessException(string.Format(C.R(""), _tallyWorkOrder.WORK_ORDER_ID));

                // 更改工单状态
                _tallyWorkOrder.WORK_STATUS = GetOrderStatus(tallyWorkId);
                AutoFillModelData(_tallyWorkOrder);
                _repo.Update(_tallyWorkOrder);

                // The Closed status row has its execution user and times cleared, which undoes
                // what CloseTallyWorkOrder stamped.
                var itemTallyWorkStatus = TallyWorkStatuss.FirstOrDefault(p => p.STATUS == CommonStatus.Closed);
                if (itemTallyWorkStatus != null)
                {
                    itemTallyWorkStatus.EXECUTE_BY = null;
                    itemTallyWorkStatus.EXECUTE_B_DATE = null;
                    itemTallyWorkStatus.EXECUTE_E_DATE = null;

                    AutoFillModelData(itemTallyWorkStatus);
                    _repo.Update(itemTallyWorkStatus);
                }

                // 新增操作日志
                AddTallyWorkOrderOperation(tallyWorkId, string.Empty, TallyWorkOrderOperation.Revoke_Tally_Work_Order_Close);

                _unitofWork.Commit(true);

                sync.IS_OK = "Y";
            }
            catch (Exception e)
            {
                _unitofWork.Reset();
                AddTallyWorkOrderOperation(tallyWorkId, string.Empty, TallyWorkOrderOperation.Revoke_Tally_Work_Order_Close, "", false, "", true);
                sync.ERROR_MSG = e.Message;
            }
            return sync;
        }

        /// <summary>
        /// 检查工单是否存在
        /// </summary>
        public void CheckExist()
        {
            // Checks the TallyWorkOrder property that Init loads, so calling this before Init
            // throws the not-found error.
            if (TallyWorkOrder == null)
                throw new BusinessException(C.R("VAS_000060"));
        }

        /// <summary>
        /// 检查工单状态
        /// </summary>
        /// <param name="status"></param>
        private void CheckOrderStatus(params int[] status)
        {
            // A closed work order is always rejected. When statuses are given, the current status
            // must be one of them, and the message lists their display names from the system code
            // setting.
            if (_tallyWorkOrder.WORK_STATUS.Equals(CommonStatus.Closed))
                throw new BusinessException(string.Format("{0}," + C.R("VAS_000266"), _tallyWorkOrder.WORK_ORDER_ID));

            if (status.Length > 0 && !status.Contains(_tallyWorkOrder.WORK_STATUS))
            {
                var StatusSys = new SysCodeSetting(SysCodeSetting.TALLY_WORK_STATUS, _unity);
                throw new BusinessException(string.Format(C.R("VAS_000013"), string.Join(",", status.Select(n => StatusSys.GetDetailName(n.ToString())))));
            }
        }

        /// <summary>
        /// 检查打包记录状态
        /// </summary>
        /// <param name="details"></param>
        /// <param name="status"></param>
        private void CheckPlanDetailStatus(List<tally_work_packing_plan> details, params int[] status)
        {
            // Rejects a closed work order, then requires every plan row to be in one of the given
            // statuses. An empty details list passes.
            if (_tallyWorkOrder.WORK_STATUS.Equals(CommonStatus.Closed))
                throw new BusinessException(string.Format("{0}," + C.R("VAS_000266"), _tallyWorkOrder.WORK_ORDER_ID));

            if (status.Length > 0 && details.Any(w => !status.Contains(w.WORK_STATUS)))
            {
                var StatusSys = new SysCodeSetting(SysCodeSetting.TALLY_WORK_STATUS, _unity);
                throw new BusinessException(string.Format(C.R("CURRENT_STATUS_IS"), string.Join(",", status.Select(n => StatusSys.GetDetailName(n.ToString())))));
            }
        }

        /// <summary>
        /// 检查打包记录状态
        /// </summary>
        /// <param name="details"></param>
        /// <param name="status"></param>
        private void CheckPlanReviewDetailStatus(List<tally_work_packing_plan> details, params int[] status)
        {
            // Same plan-status rule as CheckPlanDetailStatus, but without the closed work-order
            // check.
            if (status.Length > 0 && details.Any(w => !status.Contains(w.WORK_STATUS)))
            {
                var StatusSys = new SysCodeSetting(SysCodeSetting.TALLY_WORK_STATUS, _unity);
                throw new BusinessException($"{C.R("SELECT_CASE_OTHER_CASE_IS_NOT")}[{string.Join(",", status.Select(n => StatusSys.GetDetailName(n.ToString())))}]{C.R("状态")}");
            }
        }

        /// <summary>
        /// 设置工单相关状态
        /// </summary>
        /// <param name="workOrderId"></param>
        /// <param name="workStatus"></param>
        private void OperateWorkOrderById(string workOrderId, int workStatus, bool isForward = true)
        {
            // Sets one status on every packing plan, every detail and the work order. Going
            // forward stamps the end time on the matching status row, and going backward clears
            // the execution times of later rows.
            Init(workOrderId);
            CheckExist();

            // One user and one timestamp are shared by every row updated here.
            var updateBy = _user.UserID;
            var updateDate = DateTime.Now;

            // 更新打包记录
            TallyWorkPackingPlans.ForEach(c =>
            {
                c.WORK_STATUS = workStatus;
                c.UPDATED_BY = updateBy;
                c.UPDATED_DATE = updateDate;
            });

            // 更新工单明细
            TallyWorkOrderDetails.ForEach(c =>
            {
                c.WORK_STATUS = workStatus;
                c.UPDATED_BY = updateBy;
                c.UPDATED_DATE = updateDate;
            });

            // 更新工单状态
            _tallyWorkOrder.WORK_STATUS = workStatus;
            _tallyWorkOrder.UPDATED_BY = updateBy;
            _tallyWorkOrder.UPDATED_DATE = updateDate;

            // 更新工单状态记录
            var details = TallyWorkStatuss;
            var itemStatus = details.FirstOrDefault(c => c.STATUS == workStatus);

            // If no status row matches workStatus, the status history is left unchanged.
            if (itemStatus != null)
            {
                if (isForward)
                {
                    itemStatus.EXECUTE_E_DATE = updateDate;
                    itemStatus.UPDATED_BY = updateBy;
                    itemStatus.UPDATED_DATE = updateDate;
                }
                else
                {
                    // Clears only rows with a higher SEQ_NO that have a time set. For example,
                    // going back to SEQ_NO 2 clears rows 3 and later, and the matching row keeps
                    // its own times.
                    details.Where(c => c.SEQ_NO > itemStatus.SEQ_NO && (c.EXECUTE_B_DATE != null || c.EXECUTE_E_DATE != null))
                        .ToList().ForEach(c =>
                        {
                            c.EXECUTE_B_DATE = null;
                            c.EXECUTE_E_DATE = null;
                            c.UPDATED_BY = updateBy;
                            c.UPDATED_DATE = updateDate;
                        });
                }
            }

            // Commits without an explicit transaction, so this flush is the only point where the
            // changes are written.
            _unitofWork.Commit(true);
        }
        #endregion
    }
}
