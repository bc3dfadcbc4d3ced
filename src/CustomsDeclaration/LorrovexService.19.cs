/*
 * Recalculates the work status of each line of a tally work order, then of the order header, and
 * records the change in the matching status log. The public RefreshOrderStatus(string) takes a
 * lock named "RevokeReview" for the given work id, calls Init and CheckExist, and then opens a
 * read-committed transaction. Inside it, RefreshOrderDetailsStatus runs first, because the header
 * status is derived from the line statuses it writes. Both private steps read and change
 * collections held by the partial class: packing plans, actual and plan details, order lines, the
 * order header and the status logs. On failure the unit of work is reset, the transaction is
 * rolled back and a BusinessException is thrown.
 */
using SCM.WMS7.DTO.Enum;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.Model;
using SCM.WMS7.DTO;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Log;
using static FunctionStatusProxyService.QuantumLockManagerProxy;
using Quantum.Framework.Extension.UnitofWork;
using Microsoft.EntityFrameworkCore;
using System.Data;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 车间包装计划回传服务类
    /// </summary>
    public partial class LorrovexService : BaseService, SCM.WMS7.Service.IService.CustomsDeclaration.ILorrovexService
    {
        #region 撤回复核方法

        private void RefreshOrderDetailsStatus()
        {
            // Only plans not flagged IS_CHILD_CASE_ID "Y" are used, so child cases take no part in
            // any case lookup below.
            var list = TallyWorkPackingPlans.Where(n => n.IS_CHILD_CASE_ID != "Y").ToList();
            var lisCaseId = list.Select(n => n.CASE_ID).ToList();
            var actuals = TallyPackingActualDetails.Where(n => lisCaseId.Contains(n.CASE_ID)).ToList();
            var pddetail = TallyPackingPlanDetails.Where(n => lisCaseId.Contains(n.CASE_ID)).ToList();
            // Duplicate order line ids across plan details are collapsed, so each order line is
            // loaded and evaluated once.
            var lisLineids = pddetail.Select(s => s.ORDER_LINE_ID).Distinct().ToList();
            var linedetails = TallyWorkOrderDetails.Where(w => lisLineids.Contains(w.LINE_ID)).ToList();
            // Stages run in list order: Tally, Review, Weigh, FQC. This differs from the order of
            // the switch cases below. Each stage may overwrite a line's status from the previous
            // stage, and a stage that finds no progress returns early, so later stages are
            // skipped.
            List<int> lisStatus = new List<int>();
            lisStatus.Add(TallyWorkStatus.Tally);
            lisStatus.Add(TallyWorkStatus.Review);
            lisStatus.Add(TallyWorkStatus.Weigh);
            lisStatus.Add(TallyWorkStatus.FQC);
            foreach (var item in lisStatus)
            {
                switch (item)
                {
                    case TallyWorkStatus.Tally:
                        {
                            foreach (var detail in linedetails)
                            {
                                // Example: with ORDER_QTY 10, packed rows of 4 and 6 give 10 and
                                // set Tally, a single row of 4 gives PartTally, and no rows give 0
                                // and set Order.
                                var tallyqty = actuals.Where(n => n.ORDER_LINE_ID == detail.LINE_ID).Sum(n => n.PACKING_QTY);  //理货数量
                                if (tallyqty > 0 && tallyqty == detail.ORDER_QTY)
                                {
                                    detail.WORK_STATUS = TallyWorkStatus.Tally;
                                }
                                else if (tallyqty > 0 && tallyqty != detail.ORDER_QTY)
                                {
                                    detail.WORK_STATUS = TallyWorkStatus.PartTally;
                                }
                                else
                                {
                                    detail.WORK_STATUS = TallyWorkStatus.Order;
                                }

                            }
                            // If the highest status among all lines is still Order, nothing has
                            // been tallied, so review, weighing and FQC are not evaluated.
                            if (linedetails.Max(m => m.WORK_STATUS) == TallyWorkStatus.Order)
                            {
                                return;
                            }
                            break;
                        }
                    case TallyWorkStatus.Review:
                        {
                            foreach (var detail in linedetails)
                            {
                                // Lines with no reviewed quantity are set to Tally here, which
                                // replaces whatever the tally stage assigned.
                                var review = actuals.Where(n => n.ORDER_LINE_ID == detail.LINE_ID).Sum(n => n.REVIEW_QTY);  //复核数量
                                if (review > 0 && review == detail.ORDER_QTY)
                                {
                                    detail.WORK_STATUS = TallyWorkStatus.Review;
                                }
                                else if (review > 0 && review != detail.ORDER_QTY)
                                {
                                    detail.WORK_STATUS = TallyWorkStatus.PartReview;
                                }
                                else
                                {
                                    detail.WORK_STATUS = TallyWorkStatus.Tally;
                                }

                            }
                            if (linedetails.Max(m => m.WORK_STATUS) == TallyWorkStatus.Tally)
                            {
                                return;
                            }
                            break;
                        }
                    case TallyWorkStatus.FQC:
                        {
                            foreach (var detail in linedetails)
                            {
                                // Finds the cases that hold actual details for this line, then
                                // keeps the ones that match top-level plans, so the stage is
                                // judged per case.
                                var caseids = actuals.Where(n => n.ORDER_LINE_ID == detail.LINE_ID).Select(s => s.CASE_ID).Distinct().ToList();
                                var works = list.Where(w => caseids.Contains(w.CASE_ID)).ToList();
                                // A line with no matching case keeps the status it got from the
                                // earlier stages.
                                if (works.Any())
                                {
                                    if (works.All(a => a.FQC_BY != null))
                                    {
                                        detail.WORK_STATUS = TallyWorkStatus.FQC;
                                    }
                                    else if (works.All(a => a.FQC_BY == null))
                                    {
                                        // If none of the cases has FQC_BY set, only a status above
                                        // Weigh is lowered to Weigh; a lower status is left as it
                                        // is.
                                        if (detail.WORK_STATUS > TallyWorkStatus.Weigh)
                                        {
                                            detail.WORK_STATUS = TallyWorkStatus.Weigh;
                                        }
                                    }
                                    else
                                    {
                                        detail.WORK_STATUS = TallyWorkStatus.PartFQC;
                                    }
                                }

                            }
                            // FQC is the last stage in the list, so returning here has the same
                            // effect as breaking.
                            if (linedetails.Max(m => m.WORK_STATUS) == TallyWorkStatus.PartFQC)
                            {
                                return;
                            }
                            break;
                        }
                    case TallyWorkStatus.Weigh:
                        {
                            foreach (var detail in linedetails)
                            {
                                var caseids = actuals.Where(n => n.ORDER_LINE_ID == detail.LINE_ID).Select(s => s.CASE_ID).Distinct().ToList();
                                var works = list.Where(w => caseids.Contains(w.CASE_ID)).ToList();
                                if (works.Any())
                                {
                                    // A case counts as weighed only when it has both a positive
                                    // GROSS_WGT and a WEIGH_BY. A mix of weighed and unweighed
                                    // cases, or a case with only one of the two, gives PartWeigh.
                                    if (works.All(a => a.GROSS_WGT > 0 && a.WEIGH_BY != null))
                                    {
                                        detail.WORK_STATUS = TallyWorkStatus.Weigh;
                                    }
                                    else if (works.All(a => a.GROSS_WGT == 0 && a.WEIGH_BY == null))
                                    {
                                        // If no case has been weighed, only a status above Review
                                        // is lowered to Review, so a line at Tally or PartReview
                                        // keeps its status.
                                        if (detail.WORK_STATUS > TallyWorkStatus.Review)
                                        {
                                            detail.WORK_STATUS = TallyWorkStatus.Review;
                                        }
                                    }
                                    else
                                    {
                                        detail.WORK_STATUS = TallyWorkStatus.PartWeigh;
                                    }
                                }
                            }
                            // If the highest line status is PartWeigh, the loop stops here and the
                            // FQC stage is not evaluated.
                            if (linedetails.Max(m => m.WORK_STATUS) == TallyWorkStatus.PartWeigh)
                            {
                                return;
                            }
                            break;
                        }
                }

            }
        }

        private void RefreshOrderStatus()
        {
            // The header status is computed from the line statuses set by
            // RefreshOrderDetailsStatus.
            var orderstatus = GetOrderStatus(TallyWorkOrder.WORK_ORDER_ID, TallyWorkOrderDetails);
            TallyWorkOrder.WORK_STATUS = orderstatus;
            // A status ending in 0 is treated as a completed stage. Any other status is looked up
            // 5 lower, so a status of 25 is not complete and uses the log for status 20.
            var isComplete = orderstatus % 10 == 0;
            var statusLog = TallyWorkStatuss.FirstOrDefault(d => d.STATUS == (isComplete ? orderstatus : orderstatus - 5));
            if (statusLog == null)
            {
                // The error message starts with the status number that had no log entry.
                throw new BusinessException($"{(isComplete ? orderstatus : orderstatus - 5)}" + C.R("STRING_TALLY_WORK_STATUS_NO_EXISTS"));
            }
            var user = this._user.UserID;
            var now = DateTime.Now;
            // The begin date is set only the first time, and the end date is set only when the
            // stage is complete, so existing timestamps are never overwritten.
            statusLog.EXECUTE_B_DATE = statusLog.EXECUTE_B_DATE == null ? now : statusLog.EXECUTE_B_DATE;
            if (isComplete)
            {
                statusLog.EXECUTE_E_DATE = statusLog.EXECUTE_E_DATE == null ? now : statusLog.EXECUTE_E_DATE;
            }
            statusLog.EXECUTE_BY = user;
            statusLog.UPDATED_BY = user;
            statusLog.UPDATED_DATE = now;

            AutoFillModelData(TallyWorkOrder);
            // This commits the unit of work's changes, but the database transaction opened by the
            // caller still has to be committed at its own commit call.
            _unitofWork.Commit();
        }

        public void RefreshOrderStatus(string tallyWorkId)
        {
            // The lock is keyed by the name "RevokeReview" and the work id, uses the
            // RetyThreeTimes condition, and is held for the whole using block, including the
            // transaction.
            using (FunctionStatusProxyService.QuantumLockManagerProxy Lock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("RevokeReview", tallyWorkId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes))
            {
                Lock.SetWhId(CommonMethod.GetWhGid(_unity)); //设置DB读取所需信息
                Lock.Lock(); //执行并发控制



                // CheckExist runs after Init and before any transaction is opened.
                Init(tallyWorkId);
                CheckExist();

                using (var trans = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        RefreshOrderDetailsStatus();
                        RefreshOrderStatus();

                        trans.Commit();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            // The unit of work is reset before the rollback, so its pending
                            // tracked changes are dropped along with the database work.
                            _unitofWork.Reset();
                            trans.Rollback();
                        }
                        catch (Exception rbEx)
                        {
                            // An error during rollback is only logged, so the exception thrown to
                            // the caller still carries the original error's message.
                            LogEx.LogDebug(rbEx.Message);
                        }
                        // The original exception is wrapped in a BusinessException that carries
                        // only its message; an empty string is used if the message is null.
                        throw new BusinessException(ex.Message ?? "");
                    }
                }
            }

        }
        #endregion
    }
}
