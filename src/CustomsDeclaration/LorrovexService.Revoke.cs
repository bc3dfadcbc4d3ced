 /*
  * Undoes four tally steps (picking, weighing, boxing and workstation review) for whole cases and
  * the child cases merged into them. Each method walks a dictionary keyed by parent case, resets
  * fields on the cached plans and details, and deletes rows through the repository. It adds one
  * SyncResult per key, with IS_OK "Y", or "N" plus the exception message. An exception on one key
  * is caught, so the rest of the keys still run. RevokeTally, RevokeWeight and RevokeFQC end by
  * calling UpdateOrderDetailStatus for their own step, while RevokeOrder instead adds the returned
  * quantity to _processQty.
  */
 using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework.Core.Utils;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.Contract;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.BodyForm;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.OmsType;
using SCM.WMS7.DTO.TmsType;
using SCM.WMS7.Model;
using SCM.WMS7.Service.IService.CustomsDeclaration;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class LorrovexService
    {
        #region 撤销拣货
        /// <summary>
        /// 撤销拣货
        /// </summary>
        /// <param name="caseDic"></param>
        /// <returns></returns>
        private List<SyncResult> RevokeTally(Dictionary<string, List<tally_work_packing_plan>> caseDic, List<int> validStatus)
        {
            List<SyncResult> result = new List<SyncResult>();
            tally_work_packing_plan currentPlan = null;
            _processQty = 0;
            List<tally_packing_actual_detail> actualDetails = null;
            List<string> guids = null;         // 组板明细guid
            decimal? childQty;                 // 子板扫描数量
            // Each key is a parent CASE_ID and its value is the list of child plans merged into
            // that parent.
            foreach (var parentCase in caseDic)
            {
                // childQty is counted per parent: the PACKING_QTY of the actual details deleted
                // from every child and from the parent itself.
                childQty = 0;
                try
                {
                    // 当前要撤销的整板
                    currentPlan = TallyWorkPackingPlans.FirstOrDefault(n => n.CASE_ID == parentCase.Key);
                    // A key with no plan in TallyWorkPackingPlans throws, and the catch turns it
                    // into an IS_OK "N" result for that key.
                    if (currentPlan == null)
                    {
                        throw new BusinessException(C.R(""));
                    }

                    List<tally_work_packing_plan> plans = parentCase.Value;
                    // The parent is appended to the caller's list, so the loop below also clears
                    // its own details; the dictionary value passed in is changed.
                    plans.Add(currentPlan);

                    foreach (var plan in plans)
                    {
                        // 子板明细
                        actualDetails = TallyPackingActualDetails.Where(n => plan.GUID == n.PACKING_PLAN_GUID).ToList();

                        // 计划明细
                        var planDetails = TallyPackingPlanDetails.Where(n => plan.GUID == n.PACKING_PLAN_GUID).ToList();
                        // Tally quantities on the plan details of every plan in the loop, parent
                        // included, go back to 0.
                        planDetails.ForEach(n =>
                        {
                            n.TALLY_QTY = 0;
                        });

                        // 多个子板合并整板时，需要把已经打包的数量计算到整板里
                        childQty += actualDetails.Sum(n => n.PACKING_QTY);

                        // Only child cases go back to New with a zero actual quantity; the parent
                        // is adjusted after the loop.
                        if ("Y" == plan.IS_CHILD_CASE_ID)
                        {
                            // 将组板子板置为新建
                            plan.WORK_STATUS = TallyWorkStatus.New;
                            plan.ACTUAL_QTY = 0;
                            plan.IS_PACKING = "N";
                        }

                        // The rows are deleted both in the repository and in the cached list, so
                        // later lookups in this call no longer find them.
                        guids = actualDetails.Select(n => n.GUID).ToList();
                        _repo.BatchDelete<tally_packing_actual_detail>(n => guids.Contains(n.GUID));
                        TallyPackingActualDetails.RemoveAll(r => guids.Contains(r.GUID));
                    }

                    // 撤销整板记录实际拣货数
                    GetParentCaseStatus(currentPlan, TallyWorkStatus.Tally);
                    // ACTUAL_QTY 20 minus childQty 14 gives 6, while 10 gives -4, which is clamped
                    // to 0. A null result stays null because the lifted comparison with 0 is
                    // false.
                    currentPlan.ACTUAL_QTY = currentPlan.ACTUAL_QTY - childQty;
                    currentPlan.ACTUAL_QTY = currentPlan.ACTUAL_QTY < 0 ? 0 : currentPlan.ACTUAL_QTY;
                    // Only an Order status falls back to New; any other status is kept as it
                    // stands after GetParentCaseStatus.
                    currentPlan.WORK_STATUS = currentPlan.WORK_STATUS == TallyWorkStatus.Order ? TallyWorkStatus.New : currentPlan.WORK_STATUS;
                    currentPlan.IS_PACKING = "N";


                    result.Add(new SyncResult()
                    {
                        DATA_ID = parentCase.Key,
                        IS_OK = "Y"
                    });
                }
                catch (Exception ex)
                {
                    result.Add(new SyncResult()
                    {
                        DATA_ID = parentCase.Key,
                        IS_OK = "N",
                        ERROR_MSG = ex.Message
                    });
                }
            }
            // This runs once after all keys, failed ones included.
            UpdateOrderDetailStatus(TallyWorkStatus.Tally, validStatus);
            return result;
        }
        #endregion

        #region 撤销过磅
        /// <summary>
        /// 撤销过磅
        /// </summary>
        /// <param name="caseDic"></param>
        /// <returns></returns>
        private List<SyncResult> RevokeWeight(Dictionary<tally_work_packing_plan, List<tally_work_packing_plan>> caseDic, List<int> validStatus)
        {
            List<SyncResult> result = new List<SyncResult>();
            _processQty = 0;
            // _packingPlans collects every parent and child passed in before any status check, so
            // it also holds plans whose key later fails.
            _packingPlans = new List<tally_work_packing_plan>();
            _packingPlans.AddRange(caseDic.Keys);
            _packingPlans.AddRange(caseDic.Values.SelectMany(s => s));
            tally_work_packing_plan currentPlan = null;
            // The keys are the parent plan objects themselves, so no lookup by CASE_ID is needed
            // here.
            foreach (var parentCase in caseDic)
            {
                try
                {
                    currentPlan = parentCase.Key;
                    if (currentPlan == null)
                    {
                        throw new BusinessException(C.R(""));
                    }
                    // A parent whose WORK_STATUS is not in validStatus throws before its children
                    // are touched, and is reported as IS_OK "N".
                    if (!validStatus.Contains(currentPlan.WORK_STATUS))
                    {
                        throw new BusinessException(C.R(""));
                    }

                    // 恢复子板的工作状态
                    if (parentCase.Value != null && parentCase.Value.Any())
                    {
                        foreach (var plan in parentCase.Value)
                        {
                            // Children go back to Review with weight, weigher and weigh date
                            // cleared; a null or empty child list skips this step.
                            plan.WORK_STATUS = TallyWorkStatus.Review;
                            plan.GROSS_WGT = 0;
                            plan.WEIGH_BY = null;
                            plan.WEIGH_DATE = null;
                        }
                    }

                    GetParentCaseStatus(currentPlan, TallyWorkStatus.Weigh);

                    // 恢复整板工作状态
                    currentPlan.GROSS_WGT = 0;
                    currentPlan.WEIGH_BY = null;
                    currentPlan.WEIGH_DATE = null;
                    result.Add(new SyncResult()
                    {
                        DATA_ID = parentCase.Key.CASE_ID,
                        IS_OK = "Y"
                    });
                }
                catch (Exception ex)
                {
                    result.Add(new SyncResult()
                    {
                        DATA_ID = parentCase.Key.CASE_ID,
                        IS_OK = "N",
                        ERROR_MSG = ex.Message
                    });
                }
            }
            // This runs once after all keys, with the Weigh step.
            UpdateOrderDetailStatus(TallyWorkStatus.Weigh, validStatus);
            return result;
        }
        #endregion

        #region 撤销装箱
        /// <summary>
        /// 撤销装箱
        /// </summary>
        /// <param name="caseDic"></param>
        /// <returns></returns>
        private List<SyncResult> RevokeOrder(Dictionary<string, List<tally_work_packing_plan>> caseDic, List<int> validStatus)
        {
            List<SyncResult> result = new List<SyncResult>();
            _processQty = 0;
            tally_work_packing_plan parentPlan = null;
            List<tally_packing_plan_detail> childPlanDetails = null;
            List<decimal?> lineIds = null;     // 计划明细对应的订单行id集合
            decimal? childPackingQty;          // 子板包装数量
            List<string> guids = null;         // 子板计划明细guid集合
            foreach (var parentCase in caseDic)
            {
                // This is counted per parent: the plan-detail PACKING_QTY handed back to order
                // lines from the children and from the parent.
                childPackingQty = 0;
                try
                {
                    parentPlan = TallyWorkPackingPlans.FirstOrDefault(n => n.CASE_ID == parentCase.Key);
                    if (parentPlan == null)
                    {
                        throw new BusinessException(C.R(""));
                    }
                    // Unlike RevokeTally, this method checks the parent's status against
                    // validStatus before changing anything.
                    if (!validStatus.Contains(parentPlan.WORK_STATUS))
                    {
                        throw new BusinessException(C.R(""));
                    }

                    List<tally_work_packing_plan> plans = parentCase.Value;
                    // As in RevokeTally, the parent is appended to the caller's list, so its own
                    // plan details are also returned and deleted.
                    plans.Add(parentPlan);

                    foreach (var plan in plans)
                    {
                        //子板对应的计划明细
                        childPlanDetails = TallyPackingPlanDetails.Where(n => plan.GUID == n.PACKING_PLAN_GUID).ToList();
                        // 子板计划明细包含的订单行
                        lineIds = childPlanDetails.Select(n => n.ORDER_LINE_ID).Distinct().ToList();
                        // 恢复订单待打包数量
                        var details = TallyWorkOrderDetails.Where(n => lineIds.Contains(n.LINE_ID)).ToList();
                        foreach (var detail in details)
                        {
                            // For example, CAN_PACKING_QTY 10 and COMPLETE_PACKING_QTY 6 with a
                            // packingQty of 6 become 16 and 0, so the line turns New. Any
                            // completed value other than exactly 0 gives PartOrder.
                            var packingQty = childPlanDetails.Where(n => n.ORDER_LINE_ID == detail.LINE_ID).Sum(n => n.PACKING_QTY);
                            detail.CAN_PACKING_QTY = detail.CAN_PACKING_QTY + packingQty;
                            detail.COMPLETE_PACKING_QTY = detail.COMPLETE_PACKING_QTY - packingQty;
                            detail.WORK_STATUS = detail.COMPLETE_PACKING_QTY == 0 ? TallyWorkStatus.New : TallyWorkStatus.PartOrder;
                            childPackingQty = childPackingQty + packingQty;
                        }

                        // 删除计划和计划明细
                        guids = childPlanDetails.Select(n => n.GUID).ToList();
                        // The plan details of every plan in the loop are deleted, but the cached
                        // TallyPackingPlanDetails list is left as it is.
                        _repo.BatchDelete<tally_packing_plan_detail>(n => guids.Contains(n.GUID));
                        // Only child plan rows are deleted here; the parent row is decided after
                        // the loop.
                        if ("Y" == plan.IS_CHILD_CASE_ID)
                        {
                            _repo.Delete(plan);
                        }
                    }

                    // childPackingQty includes the parent's own details. If it equals PLAN_QTY,
                    // the parent and any plan details still carrying its CASE_ID are deleted.
                    // Otherwise PLAN_QTY shrinks, for example 20 - 6 = 14.
                    if (parentPlan.PLAN_QTY == childPackingQty)
                    {
                        // 删除整板信息
                        _repo.Delete(parentPlan);
                        // 删除整板计划明细信息
                        _repo.BatchDelete<tally_packing_plan_detail>(n => n.CASE_ID == parentPlan.CASE_ID);
                    }
                    else
                    {
                        parentPlan.PLAN_QTY = parentPlan.PLAN_QTY - childPackingQty;
                    }
                    // This is summed over the parents that succeed; no UpdateOrderDetailStatus
                    // call follows in this method.
                    _processQty += childPackingQty;

                    result.Add(new SyncResult()
                    {
                        DATA_ID = parentCase.Key,
                        IS_OK = "Y"
                    });
                }
                catch (Exception ex)
                {
                    result.Add(new SyncResult()
                    {
                        DATA_ID = parentCase.Key,
                        IS_OK = "N",
                        ERROR_MSG = ex.Message
                    });
                }
            }
            // A failed key can leave changes made before its exception in place, since the catch
            // only records the message.
            return result;
        }
        #endregion

        #region 撤销复核(工作站)
        /// <summary>
        /// 撤销复核(工作站)
        /// </summary>
        /// <param name="caseDic"></param>
        /// <returns></returns>
        private List<SyncResult> RevokeFQC(Dictionary<tally_work_packing_plan, List<tally_work_packing_plan>> caseDic, List<int> validStatus)
        {
            List<SyncResult> result = new List<SyncResult>();
            _processQty = 0;

            _packingPlans = new List<tally_work_packing_plan>();
            _packingPlans.AddRange(caseDic.Keys);
            // As in RevokeWeight, this list holds every parent and child given, before any status
            // check.
            _packingPlans.AddRange(caseDic.Values.SelectMany(s => s));

            tally_work_packing_plan currentPlan = null;
            foreach (var parentCase in caseDic)
            {
                try
                {
                    currentPlan = parentCase.Key;
                    if (currentPlan == null)
                    {
                        throw new BusinessException(C.R(""));
                    }
                    // A parent whose status is not in validStatus is reported as IS_OK "N" and its
                    // children keep their state.
                    if (!validStatus.Contains(currentPlan.WORK_STATUS))
                    {
                        throw new BusinessException(C.R(""));
                    }

                    // 恢复子板的工作状态
                    if (parentCase.Value != null && parentCase.Value.Any())
                    {
                        foreach (var plan in parentCase.Value)
                        {
                            // Children step back to Weigh, one stage before review, and lose
                            // reviewer and review date.
                            plan.WORK_STATUS = TallyWorkStatus.Weigh;
                            plan.FQC_BY = null;
                            plan.FQC_DATE = null;
                        }
                    }

                    GetParentCaseStatus(currentPlan, TallyWorkStatus.FQC);
                    // 恢复整板工作状态
                    currentPlan.FQC_BY = null;
                    currentPlan.FQC_DATE = null;
                    result.Add(new SyncResult()
                    {
                        DATA_ID = parentCase.Key.CASE_ID,
                        IS_OK = "Y"
                    });
                }
                catch (Exception ex)
                {
                    result.Add(new SyncResult()
                    {
                        DATA_ID = parentCase.Key.CASE_ID,
                        IS_OK = "N",
                        ERROR_MSG = ex.Message
                    });
                }
            }
            // This runs once after all keys, with the FQC step and the same validStatus.
            UpdateOrderDetailStatus(TallyWorkStatus.FQC, validStatus);
            return result;
        }
        #endregion
    }
}
