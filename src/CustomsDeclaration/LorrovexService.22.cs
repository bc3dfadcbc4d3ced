/*
 * Revokes tally or review progress for a list of case IDs by grouping the cases per work order and
 * processing each order as its own locked, transactional unit. Both public entry points lock every
 * requested case, build a map from work order ID to case IDs and their packing plans with
 * BuildPlanDic, then for each order take a second lock on the order ID, validate plan statuses and
 * call the matching revoke routine inside a ReadCommitted transaction. Each order's SyncResult
 * entries are gathered into one list, and operation records are written on success and on failure.
 * The review path also drops cases whose container details carry the "Y" flag in SCONTAINER_DUDF10
 * and reports them in a summary row at the front of the result.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.Applications.SyncUtility.Law;
using SCM.Contract.Common;
using SCM.WMS7.DTO.ConstVariable.CustomCodeCommon;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Enum.Ftp.MAWB;
using SCM.WMS7.DTO.Enum.WorkOrder;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.ReceiveDTO;
using SCM.WMS7.DTO.ReceiveDTO.CustomDeclaration;
using SCM.WMS7.DTO.ReceiveDTO.CustomDeclaration.Cjbszj;
using SCM.WMS7.DTO.ReceiveDTO.CustomDeclaration.Lorrovex;
using SCM.WMS7.DTO.ReceiveDTO.WorkOrder;
using SCM.WMS7.DTO.ReturnObject;
using SCM.WMS7.DTO.ReturnObject.ByStep.Bystep;
using SCM.WMS7.DTO.ReturnObject.CustomsDeclaration.Cjbszj;
using SCM.WMS7.DTO.ReturnObject.FcrReport;
using SCM.WMS7.DTO.SelectDTO;
using SCM.WMS7.DTO.SelectDTO.CustomsDeclaration;
using SCM.WMS7.DTO.SelectDTO.CustomsDeclaration.Cjbszj;
using SCM.WMS7.DTO.SelectDTO.CustomsDeclaration.Lorrovex;
using SCM.WMS7.DTO.SelectDTO.CustomsDeclaration.LorroVexZjType;
using SCM.WMS7.DTO.SelectDTO.SO;
using SCM.WMS7.DTO.SelectDTO.WorkOrder;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Business;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using SCM.WMS7.Service.Law;
using SCM.WMS7.Service.WorkOrder;
using SCM.WMS7.SyncFileService;
using SCM.WMS7.SyncFileService.ServiceProxy;
using SCM.WMS7.SyncFileService.ServiceProxy.Ftp;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Tool.Helper;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class LorrovexService : BaseService, ILorrovexService
    {
        #region 歐俚書馱

        /// <summary>
        /// Returns the SyncResult entries from every order that committed; an exception in one
        /// order stops the loop, and orders committed earlier stay committed.
        /// </summary>
        public List<SyncResult> RevokeTallyByCase(List<string> caseIds)
         {
            List<SyncResult> result = new List<SyncResult>() { };
            // The outer lock is created with an empty key and then re-targeted with Init to each
            // case ID using NoWait, so every requested case is locked before the plan map is
            // built.
            using (FunctionStatusProxyService.QuantumLockManagerProxy lockManage = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(
                           "RevokeTally",
                           "",
                           null,
                           FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes))
            {
                lockManage.SetWhId(CommonMethod.GetWhGid(_unity));
                foreach (var item in caseIds)
                {
                    lockManage.Init(item, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
                    lockManage.Lock();
                }
                // An empty or null map throws NO_DATA, and nothing is processed.
                var dic = BuildPlanDic(caseIds);
                if (dic == null || !dic.Any())
                {
                    throw new BusinessException(C.R("NO_DATA"));
                }
                string orderId = string.Empty;

                foreach (var item in dic)
                {
                    orderId = item.Key;
                    // A second lock on the order ID serialises revokes of the same order; it is
                    // released at the end of each iteration, before the after-event log.
                    using (FunctionStatusProxyService.QuantumLockManagerProxy lockManage1 = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(
                           "RevokeTally",
                           orderId,
                           null,
                           FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes))
                    {
                        lockManage1.SetWhId(CommonMethod.GetWhGid(_unity));
                        lockManage1.Lock();
                        // Init is called for each order before CheckExist, the begin event log and
                        // the order-scoped members such as TallyWorkPackingPlans, TallyWorkOrder
                        // and _processQty are used.
                        Init(orderId);
                        CheckExist();
                        SaveBeginEventLog(WorkOrderPreEventCode.WORK_ORDER_PRE_REVOKE_TALLY);
                        List<int> statuss = new List<int>() { TallyWorkStatus.PartTally, TallyWorkStatus.Tally };
                        // Both levels are checked: the child plans of each case, plus the plans
                        // whose own CASE_ID is one of the case keys. All of them go to
                        // CheckPlanDetailStatus with PartTally and Tally as the allowed statuses.
                        var plans = item.Value.SelectMany(s => s.Value).ToList();
                        var parantCaseIds = item.Value.Select(s => s.Key);
                        plans.AddRange(TallyWorkPackingPlans.Where(n => parantCaseIds.Contains(n.CASE_ID)));
                        CheckPlanDetailStatus(plans, statuss.ToArray());

                        using (var trans = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
                        {
                            // Declared outside the try so the catch block can still name the
                            // cases; if GetWorkPackingPlans itself throws, the list is empty and
                            // the failure record carries no case IDs.
                            var plans1 = new List<tally_work_packing_plan>();
                            try
                            {
                                plans1 = GetWorkPackingPlans(item.Value);
                                var syncRes = RevokeTally(item.Value, statuss);
                                result.AddRange(syncRes);
                                // A null _processQty is passed as 0.
                                UpdateWorkOrder(TallyWorkStatus.Tally, _processQty ?? 0);

                                // GetCaseIdStr is called once with true and once with false, which
                                // splits the cases into two operation records; only the first call
                                // passes the extra "" and true arguments.
                                var caseId01 = GetCaseIdStr(syncRes, plans1, true);
                                if (!string.IsNullOrEmpty(caseId01))
                                {
                                    AddTallyWorkOrderOperation(orderId, "{1}{2}:" + caseId01, TallyWorkOrderOperation.Revoke_Tally_Work_Order_Tallying + ",CASE_ID", "", true);
                                }

                                var caseId02 = GetCaseIdStr(syncRes, plans1, false);
                                if (!string.IsNullOrEmpty(caseId02))
                                {
                                    AddTallyWorkOrderOperation(orderId, "{1}{2}:" + caseId02, TallyWorkOrderOperation.Revoke_Tally_Work_Order_Tallying + ",CASE_ID");
                                }
                                // Clears SO_UDF35 on the shipping order of the current work order,
                                // as part of the same transaction.
                                UpdateShippingUdf35(TallyWorkOrder.SHIPPING_ORDER_ID);
                                // The unit of work is committed before the database transaction,
                                // so its pending changes are written inside the transaction that
                                // then commits them.
                                _unitofWork.Commit();
                                trans.Commit();
                            }
                            catch (Exception ex)
                            {
                                // Pending unit-of-work changes are discarded and the transaction
                                // rolled back before the failure record is added.
                                _unitofWork.Reset();
                                trans.Rollback();
                                AddTallyWorkOrderOperation(orderId, "{1}{2}:" + string.Join(',', plans1.Select(c => c.CASE_ID).ToList()), TallyWorkOrderOperation.Revoke_Tally_Work_Order_Tallying + ",CASE_ID", "", false, "", true);
                                // Only the message of the caught exception is carried into the new
                                // BusinessException.
                                throw new BusinessException(ex.Message ?? "");
                            }
                        }
                    }
                    // The after-event log runs outside the transaction, and its errors are only
                    // logged, so a logging failure cannot undo an order that has already
                    // committed.
                    try
                    {
                        SaveAfterEventLog(WorkOrderEventCode.WORK_ORDER_REVOKE_TALLY);
                    }
                    catch (Exception ex)
                    {
                        LogEx.LogError(ex);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Resets the tally total and completion date on the loaded order; if no order matches
        /// orderId, nothing changes.
        /// </summary>
        private void UpdateTallyQty(string orderId)
        {
            var mater = _repo.Get<tally_work_order>(q => q.WORK_ORDER_ID == orderId, false);
            if (mater != null)
            {
                mater.TOTAL_TALLY_QTY = 0;
                mater.TALLY_COMPLETE_DATE = null;
            }
        }

        /// <summary>
        /// If no shipping_udf row exists for the order, nothing is changed.
        /// </summary>
        private void UpdateShippingUdf35(string orderId)
        {
            var so = _repo.Get<shipping_udf>(q => q.SHIPPING_ORDER_ID == orderId, false);
            if (so != null)
            {
                so.SO_UDF35 = null;
            }
        }
        #endregion

        #region 뗌鑒
        /// <summary>
        /// Works like RevokeTallyByCase but checks PartReview and Review statuses and skips cases
        /// flagged in their container details. Flagged cases are reported together in one summary
        /// entry placed first in the result.
        /// </summary>
        public List<SyncResult> RevokeReviewByCase(List<string> caseIds)
        {
            List<SyncResult> result = new List<SyncResult>() { };
            // Collects flagged-case results across all orders, for the summary entry built after
            // the loop.
            List<SyncResult> hasPostingDetailResults = new List<SyncResult>() { };
            // Gathers every case key of each processed order, flagged or not, so the summary can
            // compare counts.
            List<string> caseIds1 = new List<string>();
            using (FunctionStatusProxyService.QuantumLockManagerProxy lockManage = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(
                           "RevokeReview",
                           "",
                           null,
                           FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes))
            {
                lockManage.SetWhId(CommonMethod.GetWhGid(_unity));
                foreach (var item in caseIds)
                {
                    lockManage.Init(item, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
                    lockManage.Lock();
                }
                var dic = BuildPlanDic(caseIds);
                if (dic == null || !dic.Any())
                {
                    throw new BusinessException(C.R("NO_DATA"));
                }
                string orderId = string.Empty;

                foreach (var item in dic)
                {
                    orderId = item.Key;
                    using (FunctionStatusProxyService.QuantumLockManagerProxy lockManage1 = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(
                           "RevokeReview",
                           orderId,
                           null,
                           FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes))
                    {
                        lockManage1.SetWhId(CommonMethod.GetWhGid(_unity));
                        lockManage1.Lock();
                        Init(orderId);
                        CheckExist();
                        List<int> statuss = new List<int>() { TallyWorkStatus.PartReview, TallyWorkStatus.Review };
                        var plans = item.Value.SelectMany(s => s.Value).ToList();
                        var parantCaseIds = item.Value.Select(s => s.Key);
                        plans.AddRange(TallyWorkPackingPlans.Where(n => parantCaseIds.Contains(n.CASE_ID)));
                        CheckPlanDetailStatus(plans, statuss.ToArray());
                        using (var trans = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
                        {
                            var plans1 = new List<tally_work_packing_plan>();
                            try
                            {
                                // Added before filtering, so flagged cases are counted here too.
                                caseIds1.AddRange(item.Value.Select(x => x.Key).ToList());

                                // FilterHasPostingDetail removes flagged cases from item.Value
                                // itself, so the calls below see only the remaining cases.
                                var filterResult = FilterHasPostingDetail(item.Value);
                                if (!StringHelper.IsEmpty(filterResult.syncResult))
                                {
                                    hasPostingDetailResults.AddRange(filterResult.syncResult);
                                }
                                // When every case of this order is flagged, the order is skipped
                                // with no revoke, no work-order update and no commit.
                                if (StringHelper.IsEmpty(filterResult.filterDic))
                                {
                                    continue;
                                }

                                plans1 = GetWorkPackingPlans(filterResult.filterDic);
                                var syncRes = RevokeReview(filterResult.filterDic, statuss);
                                result.AddRange(syncRes);

                                UpdateWorkOrder(TallyWorkStatus.Review, _processQty ?? 0);

                                var caseId01 = GetCaseIdStr(syncRes, plans1, true);
                                if (!string.IsNullOrEmpty(caseId01))
                                {
                                    AddTallyWorkOrderOperation(orderId, "{1}{2}:" + caseId01, TallyWorkOrderOperation.Revoke_Tally_Work_Order_Review + ",CASE_ID", "", true);
                                }
                                var caseId02 = GetCaseIdStr(syncRes, plans1, false);
                                if (!string.IsNullOrEmpty(caseId02))
                                {
                                    AddTallyWorkOrderOperation(orderId, "{1}{2}:" + caseId02, TallyWorkOrderOperation.Revoke_Tally_Work_Order_Review + ",CASE_ID");
                                }

                                _unitofWork.Commit();
                                trans.Commit();
                            }
                            catch (Exception ex)
                            {
                                _unitofWork.Reset();
                                trans.Rollback();
                                AddTallyWorkOrderOperation(orderId, "{1}{2}:" + string.Join(',', plans1.Select(c => c.CASE_ID).ToList()), TallyWorkOrderOperation.Revoke_Tally_Work_Order_Review + ",CASE_ID", "", false, "", true);
                                throw new BusinessException(ex.Message ?? "");
                            }
                        }
                    }
                }
            }
            // The summary entry's DATA_ID is the distinct flagged IDs joined by commas. Its
            // message format is picked by whether the flagged count equals the count of all
            // collected case keys. Example: 3 cases requested, 1 flagged gives 3 ≠ 1, so the
            // second format is used.
            if (hasPostingDetailResults.Any())
            {
                List<string> ss = hasPostingDetailResults.Select(c => c.DATA_ID).Distinct().ToList();
                SyncResult result1 = new SyncResult()
                {
                    IS_OK = "N",
                    DATA_ID = string.Join(',', ss),
                    ERROR_MSG = string.Format(caseIds1.Count() == ss.Count() ? C.R("") : C.R(""), string.Join(',', ss))
                };
                result.Insert(0, result1);
            }
            return result;
        }

        /// <summary>
        /// Looks up container details whose SCONTAINER_DUDF10 is "Y" and whose
        /// SHIPPING_CONTAINER_ID is one of the dictionary's case keys, removes those keys from the
        /// passed dictionary in place, and returns one failed SyncResult per removed ID together
        /// with that same dictionary. Example: keys A, B, C with two flagged details for B give
        /// caseStrs [B], a dictionary of {A, C}, and one result for B.
        /// </summary>
        private (List<SyncResult> syncResult, Dictionary<string, List<tally_work_packing_plan>> filterDic) FilterHasPostingDetail(Dictionary<string, List<tally_work_packing_plan>> dic)
        {
            var parentIds = dic.Select(x => x.Key).ToList();
            // Distinct is needed because one container can have several flagged detail rows, and
            // each removed ID must give only one result.
            var caseStrs = _repo.GetByQuery<shipping_container_detail>(x => x.SCONTAINER_DUDF10 == "Y" && parentIds.Contains(x.SHIPPING_CONTAINER_ID))
                .Select(c => c.SHIPPING_CONTAINER_ID).Distinct().ToList();
            foreach (var id in caseStrs)
            {
                dic.Remove(id);
            }
            return (caseStrs.Select(x => new SyncResult()
            {
                DATA_ID = x,
                IS_OK = "N",
                ERROR_MSG = string.Format(C.R(""), x)
            }).ToList(), dic);
        }
        #endregion
    }
}
