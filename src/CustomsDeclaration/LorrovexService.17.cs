/*
 * Undoes the tally step or the review step of a tally work order and reports the outcome as a
 * SyncResult instead of throwing. Each public method takes a lock keyed by its own name and the
 * work id, runs Init and CheckExist, and checks the order status. It collects the packing plans in
 * the partial or full status, refreshing statuses once if none match, and groups them with
 * BuildPlanDic. The revoke then runs inside a ReadCommitted transaction, and the unit of work is
 * committed before the transaction. Review revocation skips cases that already have posting
 * details, deletes their shipping containers, resets reviewed quantities, and recomputes each
 * parent case's status from its children.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Quantum.Framework;
using Quantum.Framework.QtimeCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Applications;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using SCM.Contract.WMS7.Dtos;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common;
using Panda.DynamicWebApi.Attributes;
using Microsoft.EntityFrameworkCore.Storage;
using SCM.Contract.Common;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using SCM.WMS7.DTO.Other;
namespace SCM.WMS7.Service.CustomsDeclaration
{
   public partial class LorrovexService : BaseService,ILorrovexService
   {
      /// <summary>
      /// IS_OK starts as "N" and becomes "Y" only after the transaction has committed and the
      /// after-event log has been attempted; any failure is returned in ERROR_MSG.
      /// </summary>
      public SyncResult RevokeTally(string tallyWorkId)
      {
          var syncResult = new SyncResult() { IS_OK = "N", DATA_ID = tallyWorkId };
          try
          {
              // The lock is disposed when this using block ends, so the after-event log below runs
              // outside it.
              using (var lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(
                  nameof(RevokeTally), tallyWorkId))
              {
                  lockManager.SetWhId(CommonMethod.GetWhGid(_unity));
                  lockManager.Lock();
                  // The checks and filters below read instance state such as _workOrderId,
                  // TallyWorkPackingPlans and TallyWorkOrder, so Init runs first with the work id.
                  Init( tallyWorkId);
                  CheckExist();
                  SaveBeginEventLog(WorkOrderPreEventCode.WORK_ORDER_PRE_REVOKE_TALLY);
                  // The same status list feeds CheckOrderStatus, the plan filter and the list
                  // overload of RevokeTally.
                  List<int> voildStatus = new List<int>() { TallyWorkStatus.PartTally, TallyWorkStatus.Tally };
                  CheckOrderStatus(voildStatus.ToArray());
                  var plans = TallyWorkPackingPlans
                      .Where(n => _workOrderId == n.WORK_ORDER_ID
                                  && voildStatus.Contains(n.WORK_STATUS))
                      .ToList();
                  // When no plan matches, statuses are refreshed and the query is repeated once;
                  // if it is still empty, the data is treated as abnormal.
                  if (!plans.Any())
                  {
                      RefreshOrderDetailsStatus();
                      RefreshOrderStatus();
                      plans = TallyWorkPackingPlans.Where(n => _workOrderId == n.WORK_ORDER_ID
                                                    && voildStatus.Contains(n.WORK_STATUS)).ToList();
                  }
                  if (!plans.Any())
                  {
                      throw new BusinessException(C.R(nameof(PubResources.AbnormalData)));
                  }
                
                  // The result is indexed by _workOrderId. If that key is absent the indexer
                  // throws, and the outer catch turns this into a failed result.
                  var planDic = BuildPlanDic(plans.Select(n => n.CASE_ID).ToList());
                  // The unit of work is committed inside this transaction, so its writes land or
                  // roll back together with the transaction.
                  using (var tran = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
                  {
                      try
                      {
                          var revokeList = RevokeTally(planDic[_workOrderId], voildStatus);
                          // A single failed case aborts the whole revoke, with the failed entries
                          // serialized to JSON as the message.
                          if (revokeList.Any(n => n.IS_OK == "N"))
                          {
                              throw new BusinessException(JsonConvert.JsonSerializer(revokeList.Where(n => n.IS_OK =="N").ToList(),false));
                          }
                          // A null _processQty is passed as 0.
                          UpdateWorkOrder(TallyWorkStatus.Tally, _processQty ?? 0);
                          AddTallyWorkOrderOperation(tallyWorkId, string.Empty, TallyWorkOrderOperation.Revoke_Tally_Work_Order_Tallying, "", true, "", false);
                          UpdateShippingUdf35(TallyWorkOrder.SHIPPING_ORDER_ID);
                          UpdateTallyQty(TallyWorkOrder.WORK_ORDER_ID);
                          _unitofWork.Commit(true);
                          tran.Commit();
                      }
                      catch (Exception ex)
                      {
                          // Cleanup has its own try, so a failure while resetting, rolling back or
                          // recording only gets a debug log and the original error is still
                          // rethrown.
                          try
                          {
                              _unitofWork.Reset();
                              tran.Rollback();
                              AddTallyWorkOrderOperation(tallyWorkId, string.Empty, TallyWorkOrderOperation.Revoke_Tally_Work_Order_Tallying, "", false, "", true);
                          }
                          catch (Exception e)
                          {
                              LogEx.LogDebug(e.Message);
                          }
                          throw new BusinessException($"{ex.Message}"  );
                      }

                  }
              }
              // The event log is written after commit, and a failure here is logged without
              // undoing the revoke.
              try
              {
                  SaveAfterEventLog(WorkOrderEventCode.WORK_ORDER_REVOKE_TALLY);
              }
              catch (Exception ex)
              {
                  LogEx.LogError(ex);
              }
              syncResult.IS_OK = "Y";
          }
          catch (Exception ex)
          {
              // This catch handles lock, validation and rethrown transaction errors, and leaves
              // the result with IS_OK "N".
              _unitofWork.Reset();
              AddTallyWorkOrderOperation(tallyWorkId, string.Empty, TallyWorkOrderOperation.Revoke_Tally_Work_Order_Tallying, "", false, "", true);
              syncResult.ERROR_MSG = ex.Message;
          }
          return syncResult;
      }
      /// <summary>
      /// This works like RevokeTally without event logs, but the using declaration holds the lock
      /// until the method returns.
      /// </summary>
      public SyncResult RevokeReview(string tallyWorkId)
      {
          var syncResult = new SyncResult() { IS_OK = "N", DATA_ID = tallyWorkId };
          try
          {
              using var lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(
                  nameof(RevokeReview), tallyWorkId);
              lockManager.SetWhId(CommonMethod.GetWhGid(_unity));
              lockManager.Lock();
              Init( tallyWorkId);
              CheckExist();
              List<int> voildStatus = new List<int>() { TallyWorkStatus.PartReview, TallyWorkStatus.Review };
              CheckOrderStatus(voildStatus.ToArray());
              var plans = TallyWorkPackingPlans
                  .Where(n => _workOrderId == n.WORK_ORDER_ID
                              && voildStatus.Contains(n.WORK_STATUS))
                  .ToList();
              if (!plans.Any())
              {
                  RefreshOrderDetailsStatus();
                  RefreshOrderStatus();
                  plans = TallyWorkPackingPlans.Where(n => _workOrderId == n.WORK_ORDER_ID
                                                && voildStatus.Contains(n.WORK_STATUS)).ToList();
              }
              if (!plans.Any())
              {
                  throw new BusinessException(C.R(nameof(PubResources.AbnormalData)));
              }
              var planDic = BuildPlanDic(plans.Select(n => n.CASE_ID).ToList());
              // This counts the cases in the work order's group and compares that count with the
              // cases that have posting details.
              var postedCount = planDic[_workOrderId].Select(x => x.Key).Count();
              // Posted cases are set aside, and filterPlans holds only the cases that can still be
              // revoked.
              var (postedCases, filterPlans) = FilterHasPostingDetail(planDic[_workOrderId]);
              // For example, if 3 of 3 cases are posted, nothing can be revoked and an error is
              // thrown. If 1 of 3 is posted, the other 2 are revoked and the result names the 1
              // that was skipped.
              if (postedCases.Count == postedCount)
              {
                  throw new BusinessException(
                      string.Format(C.R(nameof(PubResources.PostingDetaislCantNotRevokeReview)),
                          string.Join(",", postedCases.Select(x => x.DATA_ID).ToList())));
              }
              

              using (var tran = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
              {
                  try
                  {
                      var revokeList = RevokeReview(filterPlans, voildStatus);
                      if (revokeList.Any(n => n.IS_OK == "N"))
                      {
                          throw new BusinessException(JsonConvert.JsonSerializer(revokeList.Where(n => n.IS_OK =="N").ToList(),false));
                      }
                      UpdateWorkOrder(TallyWorkStatus.Review, _processQty ?? 0);
                      AddTallyWorkOrderOperation(tallyWorkId, string.Empty, TallyWorkOrderOperation.Revoke_Tally_Work_Order_Review, "", true, "", false);
                      _unitofWork.Commit(true);
                      tran.Commit();
                  }
                  catch (Exception ex)
                  {
                      try
                      {
                          _unitofWork.Reset();
                          tran.Rollback();
                          AddTallyWorkOrderOperation(tallyWorkId, string.Empty, TallyWorkOrderOperation.Revoke_Tally_Work_Order_Review, "", false, "", true);
                      }
                      catch (Exception e)
                      {
                          LogEx.LogDebug(e.Message);
                      }
                      throw new BusinessException($"{ex.Message}"  );
                  }

              }
              // Revoking only some cases still commits, but IS_OK stays "N" and ERROR_MSG lists
              // the posted cases that were skipped.
              if (!postedCases.IsEmpty())
              {
                  syncResult.ERROR_MSG = string.Format(C.R(nameof(PubResources.PostingDetaislCantNotRevokeReview)),
                      string.Join(",", postedCases.Select(x => x.DATA_ID).ToList()));
              }
              else
              {
                  syncResult.IS_OK = "Y";
              }
          }
          catch (Exception ex)
          {
              _unitofWork.Reset();
              AddTallyWorkOrderOperation(tallyWorkId, string.Empty, TallyWorkOrderOperation.Revoke_Tally_Work_Order_Review, "", false, "", true);
              syncResult.ERROR_MSG = ex.Message;
          }
          return syncResult;
      }
      /// <summary>Deletes the shipping containers the review made for these cases (container id = the plan's CASE_ID), with their details: the review is revoked.</summary>
      private void DeleteShippingContainer(List<string> caseIds)
      {
          _repo.Delete<shipping_container_detail>(c => caseIds.Contains(c.SHIPPING_CONTAINER_ID));
          _repo.Delete<shipping_container>(c => caseIds.Contains(c.SHIPPING_CONTAINER_ID));
      }

      /// <summary>
      /// Returns one result per parent case. A case that fails is recorded as "N" and the loop goes
      /// on to the next case.
      /// </summary>
      private List<SyncResult> RevokeReview(Dictionary<string, List<tally_work_packing_plan>> caseDic,
          List<int> validStatus)
      {
          var syncResults = new List<SyncResult>();
          _processQty = 0;
          var parentCaseIds = caseDic.Keys.ToList();
          // Only cases whose plan is fully in Review have shipping containers to delete. The
          // delete runs before the loop and outside the per-case try, so its failure reaches the
          // caller's catch and rolls back.
          var delPlanIds = TallyWorkPackingPlans.Where(n => parentCaseIds.Contains(n.CASE_ID)
                                                         && n.WORK_STATUS == TallyWorkStatus.Review)
              .Select(n => n.CASE_ID).Distinct().ToList();
          DeleteShippingContainer(delPlanIds);
          tally_work_packing_plan parentPlan = null;
          foreach (var parentCase in caseDic)
          {
              try
              {
                  // A missing parent plan, or one outside the valid statuses, fails only this
                  // case, but the caller aborts the whole revoke on any "N".
                  parentPlan = TallyWorkPackingPlans.FirstOrDefault(n => n.CASE_ID == parentCase.Key);
                  if (parentPlan is null)
                  {
                      throw new BusinessException(C.R(nameof(PubResources.AbnormalData)));
                 }
                  if (!validStatus.Contains(parentPlan.WORK_STATUS))
                  {
                      throw new BusinessException(C.R(nameof(PubResources.AbnormalData)));
                  }

                  var plans= parentCase.Value;
                  // The parent plan is appended to the child list held in the dictionary, so the
                  // same loop also resets its actual details.
                  plans.Add(parentPlan);
                  foreach (var plan in plans)
                  {
                      // Only actual details with a positive REVIEW_QTY are reset.
                      var actualDetails = TallyPackingActualDetails.Where(n =>
                                  plan.GUID == n.PACKING_PLAN_GUID && n.REVIEW_QTY > 0m)
                          .ToList();
                     
                      // Only plans flagged as child cases go straight back to Tally; the parent's
                      // status is recomputed afterwards.
                      if ("Y" == plan.IS_CHILD_CASE_ID)
                      {
                          plan.WORK_STATUS = TallyWorkStatus.Tally;
                          plan.REVIEW_BY = null;
                          plan.REVIEW_DATE = null;

                      }
                      actualDetails.ForEach(n =>
                      {
                          n.IS_REVIEW = "N";
                          n.REVIEW_QTY = 0;
                          n.PICK_ID = null;
                      });
                  }
                  // This runs after the children are reset, so the parent status reflects their
                  // new statuses.
                  GetParentCaseStatus(parentPlan, TallyWorkStatus.Review);
                  // Reviewer fields are cleared only when the recomputed parent status is Tally.
                  if (parentPlan.WORK_STATUS == TallyWorkStatus.Tally)
                  {
                      parentPlan.REVIEW_BY = null;
                      parentPlan.REVIEW_DATE = null;
                  }
                  syncResults.Add(new SyncResult() { DATA_ID = parentCase.Key, IS_OK = "Y" });
              }
              catch (Exception ex)
              {
                  syncResults.Add(new SyncResult() { DATA_ID = parentCase.Key, IS_OK = "N", ERROR_MSG = ex.Message });
              }
           
          }

          // This adds Weigh to the list the caller passed in, and the widened list goes to
          // UpdateOrderDetailStatus.
          validStatus.Add(TallyWorkStatus.Weigh);
          UpdateOrderDetailStatus(TallyWorkStatus.Review, validStatus);
          return syncResults;
      }
      /// <summary>
      /// Sets the parent's status from its children. If every child shares one status, the parent
      /// takes that status; mixed statuses give step minus 5; no children give step minus 10. For
      /// example, with step Review and all children at Tally, the parent becomes Tally.
      /// </summary>
      private void GetParentCaseStatus(tally_work_packing_plan parentPlan, int step)
      {
          var childPlans = TallyWorkPackingPlans.Where(n => n.PARENT_CASE_ID == parentPlan.CASE_ID).ToList();

          if (childPlans.Any())
          {
              var childStatus = childPlans.Select(n => n.WORK_STATUS).Distinct().ToList();
              if (childStatus.Count == 1)
              {
                  step = childStatus.First();
              }
              else
              {
                  step -= 5;
              }
          }
          else
          {
              step -= 10;
          }
          parentPlan.WORK_STATUS = step;

      }

   }
}
