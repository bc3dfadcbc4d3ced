/*
 * Revokes one step of a work order: the FQC step, the weighing step, or, for a list of cases, the
 * order step. Each revoke runs under a warehouse-scoped lock and one ReadCommitted database
 * transaction. Every flow calls Init(tallyWorkId) and CheckExist before it reads the shared fields
 * _workOrderId, _processQty and TallyWorkPackingPlans. BuildPlanDicByParentCaseID builds a map of
 * work order to parent plan to child plans, which the per-step revoke overloads consume. RevokeFQC
 * and RevokeWeight catch every error and return it in a SyncResult, while RevokeOrderByCase throws
 * its errors to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService.CustomsDeclaration;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class LorrovexService : BaseService, ILorrovexService
    {
        /// <summary>
        /// The plans of the given parent cases, per work order: each parent plan (CASE_ID) with its child plans
        /// (PARENT_CASE_ID) at the given status, the ones the revoke of that step resets. Tracked, as the revoke changes them.
        /// </summary>
        private Dictionary<string, Dictionary<tally_work_packing_plan, List<tally_work_packing_plan>>> BuildPlanDicByParentCaseID(List<string> parentCaseIds, int status)
        {
            // One query loads both the listed parents and every plan that names one of them as
            // parent, so the grouping below needs no further reads.
            var plans = _repo.GetByQuery<tally_work_packing_plan>(n => parentCaseIds.Contains(n.CASE_ID) || parentCaseIds.Contains(n.PARENT_CASE_ID));
            // Only plans whose own CASE_ID is listed become keys, grouped by work order. Children
            // are matched by PARENT_CASE_ID, skip a plan that names itself as parent, and must
            // have exactly the given status. Example: ids [A] with plans A (order W1), B (parent
            // A, status FQC) and C (parent A, another status) give {W1: {A: [B]}}.
            return plans.Where(n => parentCaseIds.Contains(n.CASE_ID)).GroupBy(n => n.WORK_ORDER_ID)
                .ToDictionary(g => g.Key, g => g.ToDictionary(p => p, p => plans.Where(c => c.PARENT_CASE_ID == p.CASE_ID && c.CASE_ID != p.CASE_ID && c.WORK_STATUS == status).ToList()));
        }

        /// <summary>
        /// 【保税仓】扫码验货 FQC撤销 取出状态  ValidateBonde
        /// 注意： 写法 不好 只做为参考
        /// </summary>
        public SyncResult RevokeFQC(string tallyWorkId)
        {
            // Starts as a failure and only the end of the try sets Y, so every exception path
            // returns N with ERROR_MSG.
            SyncResult result = new SyncResult { IS_OK = "N", DATA_ID = tallyWorkId };
            try
            {
                //FQC
                using (var proxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("RevokeFQC", tallyWorkId, null))
                {
                    // The lock is keyed by method name and work id and scoped to the current
                    // warehouse. It is held until the using block ends, which comes before the
                    // after-event log.
                    proxy.SetWhId(_unity.GetWhGid());
                    proxy.Lock();
                    // Init must run before CheckExist and before the shared fields below are read.
                    Init(tallyWorkId);
                    CheckExist();
                    SaveBeginEventLog(WorkOrderPreEventCode.WORK_ORDER_PRE_REVOKE_FQC);
                    // Both partial and full FQC count as revocable here.
                    var voildStatus = new List<int> { TallyWorkStatus.PartFQC, TallyWorkStatus.FQC };
                    //上一层不需要验证状态 加了没有任何影响
                    CheckOrderStatus(voildStatus.ToArray());

                    // Only plans of this work order at either FQC status decide whether anything
                    // can be revoked.
                    var planFilter = TallyWorkPackingPlans.Where(n => _workOrderId == n.WORK_ORDER_ID && voildStatus.Contains(n.WORK_STATUS)).ToList();
                    if (!planFilter.Any())
                    {
                        // With no matching plan, detail and order statuses are recomputed and the
                        // same filter is run again before giving up.
                        RefreshOrderDetailsStatus();
                        RefreshOrderStatus();
                        planFilter = TallyWorkPackingPlans.Where(n => _workOrderId == n.WORK_ORDER_ID && voildStatus.Contains(n.WORK_STATUS)).ToList();
                    }
                    if (!planFilter.Any())
                    {
                        // The outer catch turns this into ERROR_MSG.
                        throw new BusinessException(C.R("验货数据不存在不能撤销"));
                    }

                    //caPlanDicRelateDic 是 一颗树 父级 CASE_ID  在 DIC 的 key* 
                    //计划 有 子级 父级 箱
                    //计算  tally_work_summary 需要 把 子级计划数据 更新 并且 计入汇总数据
                    //更新 时间 人员
                    var planDicRelateDic = BuildPlanDicByParentCaseID(planFilter.Where(w => w.IS_CHILD_CASE_ID == "N").Select(n => n.CASE_ID).ToList(), TallyWorkStatus.FQC);
                    // The map above is seeded only by parent plans (IS_CHILD_CASE_ID N). Children
                    // are attached only at full FQC, not PartFQC.
                    using (var transactionDbContext = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
                    {
                        try
                        {
                            // The map's keys are WORK_ORDER_ID values, and this looks one up with
                            // tallyWorkId. A missing key throws here, inside the try, so it takes
                            // the rollback path.
                            var syncResult = RevokeFQC(planDicRelateDic[tallyWorkId], voildStatus);
                            if (syncResult.Any(n => n.IS_OK == "N"))
                            {
                                // One failed plan aborts the whole revoke, and the failed results,
                                // serialized to JSON, become the message.
                                throw new BusinessException(syncResult.Where(n => n.IS_OK == "N").ToList().JsonSerializer());
                            }
                            // A null _processQty is passed as 0.
                            UpdateWorkOrder(TallyWorkStatus.FQC, _processQty ?? 0);
                            AddTallyWorkOrderOperation(tallyWorkId, string.Empty, TallyWorkOrderOperation.Revoke_Tally_Work_Order_FQC, "", true, "");
                            // The unit of work commits first, then the transaction that was opened
                            // on its DataContext.
                            _unitofWork.Commit(true);
                            transactionDbContext.Commit();
                        }
                        catch (Exception ex)
                        {
                            // Reset, rollback and the failure record have their own try, so an
                            // error here is only debug-logged and the original message is still
                            // rethrown.
                            try
                            {
                                _unitofWork.Reset();
                                transactionDbContext.Rollback();
                                AddTallyWorkOrderOperation(tallyWorkId, string.Empty, TallyWorkOrderOperation.Revoke_Tally_Work_Order_FQC, "", false, "", true);
                            }
                            catch (Exception z)
                            {
                                LogEx.LogDebug(z.Message);
                            }
                            // Only the message is carried over; the original exception type and
                            // stack are not attached.
                            throw new BusinessException(ex.Message ?? "");
                        }
                    }
                }
                try
                {
                    // Runs after the lock is released. A logging error is written to the error log
                    // and does not undo the Y result.
                    SaveAfterEventLog(WorkOrderEventCode.WORK_ORDER_REVOKE_FQC);
                }
                catch (Exception ex3)
                {
                    LogEx.LogError(ex3);
                }
                result.IS_OK = "Y";
            }
            catch (Exception ex)
            {
                // Also reached for lock, Init, status and transaction errors; it records a failed
                // revoke operation and returns the message instead of throwing.
                _unitofWork.Reset();
                AddTallyWorkOrderOperation(tallyWorkId, string.Empty, TallyWorkOrderOperation.Revoke_Tally_Work_Order_FQC, "", false, "", true);
                result.ERROR_MSG = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// 【保税仓】质检工单 撤销称重 取出状态
        /// </summary>
        public SyncResult RevokeWeight(string tallyWorkId)
        {
            // Follows the RevokeFQC flow for the weighing statuses, without begin or after event
            // logs and without the explicit empty check.
            SyncResult result = new SyncResult { IS_OK = "N", DATA_ID = tallyWorkId };
            try
            {
                using (var proxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("RevokeWeight", tallyWorkId, null))
                {
                    proxy.SetWhId(_unity.GetWhGid());
                    proxy.Lock();
                    Init(tallyWorkId);
                    CheckExist();
                    // Both partial and full weighing count as revocable.
                    var voildStatus = new List<int> { TallyWorkStatus.PartWeigh, TallyWorkStatus.Weigh };
                    //上一层不需要验证状态 加了没有任何影响
                    CheckOrderStatus(voildStatus.ToArray());
                    var planFilter = TallyWorkPackingPlans.Where(n => _workOrderId == n.WORK_ORDER_ID && voildStatus.Contains(n.WORK_STATUS)).ToList();
                    if (!planFilter.Any())
                    {
                        // Recomputes detail and order statuses and reruns the filter when no plan
                        // is at a weighing status.
                        RefreshOrderDetailsStatus();
                        RefreshOrderStatus();
                        planFilter = TallyWorkPackingPlans.Where(n => _workOrderId == n.WORK_ORDER_ID && voildStatus.Contains(n.WORK_STATUS)).ToList();
                    }

                    //计算  tally_work_summary 需要 把 子级计划数据 更新 并且 计入汇总数据
                    //更新 时间 人员
                    var planDicRelateDic = BuildPlanDicByParentCaseID(planFilter.Where(w => w.IS_CHILD_CASE_ID == "N").Select(n => n.CASE_ID).ToList(), TallyWorkStatus.Weigh);

                    using (var transactionDbContext = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
                    {
                        try
                        {
                            // If the filter stayed empty, the map has no entry and this lookup
                            // throws inside the try, so the caller gets a lookup error in
                            // ERROR_MSG rather than a business message.
                            var syncResult = RevokeWeight(planDicRelateDic[tallyWorkId], voildStatus);
                            if (syncResult.Any(n => n.IS_OK == "N"))
                            {
                                throw new BusinessException(syncResult.Where(n => n.IS_OK == "N").ToList().JsonSerializer());
                            }
                            // The work order is updated for Weigh with the process quantity, which
                            // is 0 when null.
                            UpdateWorkOrder(TallyWorkStatus.Weigh, _processQty ?? 0);
                            AddTallyWorkOrderOperation(tallyWorkId, string.Empty, TallyWorkOrderOperation.Revoke_Tally_Work_Order_Weight, "", true, "");
                            _unitofWork.Commit(true);
                            transactionDbContext.Commit();
                        }
                        catch (Exception ex)
                        {
                            try
                            {
                                _unitofWork.Reset();
                                transactionDbContext.Rollback();
                                AddTallyWorkOrderOperation(tallyWorkId, string.Empty, TallyWorkOrderOperation.Revoke_Tally_Work_Order_Weight, "", false, "", true);
                            }
                            catch (Exception z)
                            {
                                LogEx.LogDebug(z.Message);
                            }
                            throw new BusinessException(ex.Message ?? "");
                        }
                    }
                }
                // Reached only if the transaction committed.
                result.IS_OK = "Y";
            }
            catch (Exception ex)
            {
                _unitofWork.Reset();
                AddTallyWorkOrderOperation(tallyWorkId, string.Empty, TallyWorkOrderOperation.Revoke_Tally_Work_Order_Weight, "", false, "", true);
                result.ERROR_MSG = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// 【单一平台】【TMS7】撤销作业单
        /// </summary>
        public List<SyncResult> RevokeOrderByCase(List<string> caseIds)
        {
            // Results accumulate across work orders. This method lets exceptions propagate, so the
            // list is returned only when every work order succeeds.
            var resultList = new List<SyncResult>();
            // One proxy takes a NoWait lock for each case id and holds all of them for the whole
            // method.
            using (var proxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("DeletePlanAll", ""))
            {
                proxy.SetWhId(_unity.GetWhGid());
                foreach (var caseId in caseIds)
                {
                    proxy.Init(caseId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
                    proxy.Lock();
                }
                // Each entry's key is used as the work id. Its value's keys are compared with
                // CASE_ID, and its values are flattened into plans.
                var datas = BuildPlanDic(caseIds);
                // A null or empty map throws NO_DATA before any work order is touched.
                if (datas == null || !datas.Any())
                {
                    throw new BusinessException(C.R("NO_DATA"));
                }
                string tallyWorkId = string.Empty;
                foreach (var data in datas)
                {
                    tallyWorkId = data.Key;
                    // A second, per-work-order NoWait lock, released before this pass's
                    // after-event log.
                    using (var proxyInside = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("TallyWorkProcess", tallyWorkId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait))
                    {
                        proxyInside.SetWhId(_unity.GetWhGid());
                        proxyInside.Lock();
                        Init(tallyWorkId);
                        CheckExist();
                        SaveBeginEventLog(WorkOrderPreEventCode.WORK_ORDER_PRE_REVOKE_MAKE);
                        //验证子计划数据
                        List<int> validWorkStatus = new List<int> { TallyWorkStatus.PartOrder, TallyWorkStatus.Order, TallyWorkStatus.New };
                        // The status check covers both the child plans from the map and this work
                        // order's plans whose CASE_ID is one of the parent keys. New, PartOrder
                        // and Order are the revocable statuses.
                        var allPlans = data.Value.SelectMany(s => s.Value).ToList();
                        var parantCaseIds = data.Value.Select(s => s.Key);
                        allPlans.AddRange(TallyWorkPackingPlans.Where(n => parantCaseIds.Contains(n.CASE_ID)));
                        CheckPlanDetailStatus(allPlans, validWorkStatus.ToArray());
                        using (var transactionDbContext = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
                        {
                            // Starts empty so the failure record below still has a list when
                            // GetWorkPackingPlans throws.
                            List<tally_work_packing_plan> packingPlans = new List<tally_work_packing_plan>();
                            try
                            {
                                packingPlans = GetWorkPackingPlans(data.Value);
                                // Results join resultList before commit. If a later step throws,
                                // the exception leaves the method and the list is never returned.
                                var syncResults = RevokeOrder(data.Value, validWorkStatus);
                                resultList.AddRange(syncResults);
                                //计算  tally_work_summary 需要 把 子级计划数据 更新 并且 计入汇总数据
                                //更新 时间 人员
                                UpdateWorkOrder(TallyWorkStatus.Order, _processQty ?? 0);
                                // Succeeded and failed case ids go into two separate operation
                                // records, and an empty string skips its record.
                                string caseId = GetCaseIdStr(syncResults, packingPlans, true);
                                if (!string.IsNullOrEmpty(caseId))
                                {
                                    AddTallyWorkOrderOperation(tallyWorkId, "{1}{2}:" + caseId, TallyWorkOrderOperation.Revoke_Tally_Work_Order + ",CASE_ID", "", true, "");
                                }
                                string caseIdFaild = GetCaseIdStr(syncResults, packingPlans, false);
                                if (!string.IsNullOrEmpty(caseIdFaild))
                                {
                                    AddTallyWorkOrderOperation(tallyWorkId, "{1}{2}:" + caseIdFaild, TallyWorkOrderOperation.Revoke_Tally_Work_Order + ",CASE_ID", "", false, "");
                                }
                                // The unit of work commits before the database transaction.
                                _unitofWork.Commit(true);
                                transactionDbContext.Commit();
                            }
                            catch (Exception ex)
                            {
                                _unitofWork.Reset();
                                transactionDbContext.Rollback();
                                // Records every loaded plan's CASE_ID as failed and rethrows. Work
                                // orders committed in earlier passes stay committed, and the
                                // remaining ones are not processed.
                                AddTallyWorkOrderOperation(tallyWorkId, "{1}{2}:" + string.Join(',', packingPlans.Select(c => c.CASE_ID).ToList()), TallyWorkOrderOperation.Revoke_Tally_Work_Order + ",CASE_ID", "", false, "", true);
                                throw new BusinessException(ex.Message ?? "");
                            }
                        }
                    }
                    try
                    {
                        // An event-log error is only logged, so the loop goes on to the next work
                        // order.
                        SaveAfterEventLog(WorkOrderEventCode.WORK_ORDER_REVOKE_MAKE);
                    }
                    catch (Exception ex)
                    {
                        LogEx.LogError(ex);
                    }
                }
            }
            return resultList;
        }
    }
}
