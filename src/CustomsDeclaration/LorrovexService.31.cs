/*
 * Manages the packing plans of a tally work order. It gives case numbers to plans that have none
 * and copies them onto the plan details, changes a plan's case type and renumbers the plans left
 * in the old type, edits a plan from a DTO, and splits the packable quantity of one SKU's order
 * lines evenly over a set of plans. Each public method takes a named lock scoped by warehouse id
 * and a work order or plan id. It loads entities through _repo and changes them under _unitofWork,
 * then commits inside a ReadCommitted transaction. On any exception it resets the unit of work,
 * rolls back and rethrows the message as a BusinessException. AveragePacking first validates the
 * request with CheckAveragePacking, then builds detail rows with GeneralPlanDetail and creates
 * them through the detail service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Resources;
using System.IO;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.Framework;
using Quantum.Framework.Infrastructure;
using Quantum.Framework.WebApp;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.SqlBuilder;
using Quantum.FrameWorkCore.Extension;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework.Log;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using SCM.Contract.Cloud;
using SCM.WMS7.DTO;
using System.Linq.Expressions;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.IService.ITallyWorkOrderService;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.IService.CjbszsService;


namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class LorrovexService : BaseService, ILorrovexService
    {
        /// <summary>
        /// 生成装箱计划的箱号
        /// </summary>
        /// <param name="workOrderId"></param>
        public void TallyPackingPlanGeneralCaseId(string workOrderId)
        {
            // The lock is named "ConfirmOrder" and keyed by work order id, and the warehouse id is
            // set on it before Lock is called; all loading and saving below happens inside this
            // using block.
            using (var quantumLockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("ConfirmOrder", workOrderId))
            {
                //线程锁
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(_unity));
                quantumLockManager.Lock();
                var workOrder = _repo.GetByID<tally_work_order>(workOrderId);
                if (workOrder == null)
                {
                    throw new BusinessException(Resources.TallyWorkErrorOrderNoHasDelete.FormatTo(workOrderId));
                }

                // Only work orders in New or PartOrder may get case numbers, and the same list
                // later selects which detail lines have their status recalculated.
                var vaildStatus = new List<int> { TallyWorkStatus.New, TallyWorkStatus.PartOrder };
                if (!vaildStatus.Contains(workOrder.WORK_STATUS))
                {
                    throw new BusinessException(Resources.TallyWorkErrorDonotGeneralCaseNo.FormatTo(workOrderId));
                }
                //装箱计划
                var plans = _repo.GetByQuery<tally_work_packing_plan>(n => n.WORK_ORDER_ID == workOrderId && string.IsNullOrEmpty(n.CASE_ID), true);
                //箱明细
                var caseDetails = _repo.GetByQuery<tally_packing_plan_detail>(n => n.WORK_ORDER_ID == workOrderId, true);
                //单身
                var workdetails = _repo.GetByQuery<tally_work_order_detail>(n => n.WORK_ORDER_ID == workOrderId && vaildStatus.Contains(n.WORK_STATUS), true);

                using (var transaction = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
                {
                    //生成箱号，父子关系本次业务采用的ByMaxCase的方式生成的箱号
                    try
                    {


                        // These two calls must run before the loop, because the loop copies each
                        // plan's CASE_ID and PARENT_CASE_ID onto its details.
                        TallyPackingPlanGeneralCaseId(plans);
                        UpdateParentCaseId(plans);
                        foreach (var plan in plans)
                        {
                            var details = caseDetails.Where(n => n.PACKING_PLAN_GUID == plan.GUID).ToList();
                            foreach (var detail in details)
                            {
                                // Any flag other than "N" is treated as a child case: the detail's
                                // CASE_ID becomes the parent's case, and the child's own case id
                                // and type go into the CHILD_ fields.
                                if (plan.IS_CHILD_CASE_ID == "N") //母箱
                                {
                                    detail.CASE_ID = plan.CASE_ID;
                                }
                                else//子箱
                                {
                                    detail.CASE_ID = plan.PARENT_CASE_ID;
                                    detail.CHILD_CASE_ID = plan.CASE_ID;
                                    detail.CHILD_CASE_TYPE = plan.CASE_TYPE;
                                }

                            }
                            //把产品明细的数量汇总到装箱计划中
                            plan.PLAN_QTY = details.Sum(n => n.PACKING_QTY);
                        }
                        //母箱的数量更新回去
                        plans.Where(n => n.IS_CHILD_CASE_ID == "N").ToList().ForEach(n => { n.PLAN_QTY += plans.Where(a => a.PARENT_CASE_ID == n.CASE_ID).Sum(b => b.PLAN_QTY); });


                        //修改明细的状态
                        workdetails.ForEach(n =>
                        {
                            // With ORDER_QTY 10, a COMPLETE_PACKING_QTY of 10 gives Order, 0 gives
                            // New, and 3 gives PartOrder.
                            n.WORK_STATUS = n.ORDER_QTY == n.COMPLETE_PACKING_QTY ? TallyWorkStatus.Order :
                            (n.COMPLETE_PACKING_QTY == 0 ? TallyWorkStatus.New : TallyWorkStatus.PartOrder);
                        });
                        // Runs after the detail statuses are changed and before anything is
                        // committed.
                        OrderUpdateWorkOrder(workOrderId);

                        // The unit of work is saved first and the database transaction committed
                        // after it; any failure between them falls into the catch below.
                        _unitofWork.Commit(true);
                        transaction.Commit();
                    }
                    catch (Exception e)
                    {
                        // Pending tracked changes are discarded before the rollback, and only the
                        // message of the original exception is carried into the rethrown
                        // BusinessException.
                        _unitofWork.Reset();
                        transaction.Rollback();
                        throw new BusinessException(e.Message ?? string.Empty);
                    }
                }
            }
        }



        /// <summary>
        /// 编辑箱型
        /// </summary>
        /// <param name="packingPlan"></param>
        public void ModifyTallyPackingPlanCaseType(TallyWorkPackingPlanEditDTO packingPlan)
        {
            // ModifyTallyPackingPlan uses the same lock name with the plan GUID, so the two edits
            // cannot run on one plan at the same time.
            using (var quantumLockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("ModifyTallyPackingPlanCaseType", packingPlan.GUID))
            {
                //线程锁
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(_unity));
                quantumLockManager.Lock();
                var target = _repo.GetByID<tally_work_packing_plan>(packingPlan.GUID);
                if (target == null)
                {
                    throw new BusinessException(Resources.TallyWorkErrorTallyWorkPackingPlanNoHasExist.FormatTo(packingPlan.GUID));
                }
                // Sending the plan's current case type is rejected, because there is nothing to
                // move or renumber.
                if (target.CASE_TYPE == packingPlan.CASE_TYPE)//未改变
                {
                    throw new BusinessException(Resources.TallyWorkErrorCaseTypeHasChange);
                }
                var workOrderId = target.WORK_ORDER_ID;
                // Details with a child case type are those where this plan is a child case, and
                // they must follow its new type.
                var details = _repo.GetByQuery<tally_packing_plan_detail>(n => n.PACKING_PLAN_GUID == packingPlan.GUID && !string.IsNullOrEmpty(n.CHILD_CASE_TYPE), true);
                // The old type is kept so the plans still in that type can be renumbered once this
                // plan has left it.
                var orginalType = target.CASE_TYPE;
                using (var transaction = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        target.CASE_TYPE = packingPlan.CASE_TYPE;
                        // The plan takes the next sequence for its parent, new case type, create
                        // mode and work order.
                        target.SEQ_NO = _iTallyWorkPackingPlanService.GetMaxSeq(target.PARENT_ID, target.CASE_TYPE, target.CREATE_MODE, target.WORK_ORDER_ID);
                        //把子箱的箱型一体修改
                        details.ForEach(n => { n.CHILD_CASE_TYPE = packingPlan.CASE_TYPE; });
                        // Saving here first means the query below no longer returns the moved plan
                        // under the old type.
                        _unitofWork.Commit(true);

                        var seqNo = 0;
                        // The remaining plans of the old type are renumbered in their existing
                        // order, so sequences 1, 3, 4 left after moving 2 become 1, 2, 3.
                        var maxSeqPlans = _repo.GetByQuery<tally_work_packing_plan>(n => n.WORK_ORDER_ID == workOrderId && n.CASE_TYPE == orginalType, true).OrderBy(n => n.SEQ_NO);
                        maxSeqPlans.ToList().ForEach(n => n.SEQ_NO = ++seqNo);//重新计算最大值
                        _unitofWork.Commit(true);

                        transaction.Commit();
                    }
                    catch (Exception e)
                    {
                        _unitofWork.Reset();
                        transaction.Rollback();
                        throw new BusinessException(e.Message ?? string.Empty);
                    }


                }
            }
        }




        /// <summary>
        /// 编辑装箱计划
        /// </summary>
        /// <param name="packingPlan"></param>
        public void ModifyTallyPackingPlan(TallyWorkPackingPlanEditDTO packingPlan)
        {
            using (var quantumLockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("ModifyTallyPackingPlanCaseType", packingPlan.GUID))
            {
                //线程锁
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(_unity));
                quantumLockManager.Lock();
                var target = _repo.GetByID<tally_work_packing_plan>(packingPlan.GUID);
                if (target == null)
                {
                    throw new BusinessException(Resources.TallyWorkErrorTallyWorkPackingPlanNoHasExist.FormatTo(packingPlan.GUID));
                }
                var orginalType = target.CASE_TYPE;
                // orginalType is read before the mapping, because the mapping already copies the
                // new CASE_TYPE onto target.
                AutoMapperTool.Map(packingPlan, target);
                AutoFull(target);
                // Repeats the case-type change of ModifyTallyPackingPlanCaseType, but an unchanged
                // type is not an error here, only skipped.
                if (orginalType != packingPlan.CASE_TYPE)//编辑箱型
                {
                    var workOrderId = target.WORK_ORDER_ID;
                    var details = _repo.GetByQuery<tally_packing_plan_detail>(n => n.PACKING_PLAN_GUID == packingPlan.GUID && !string.IsNullOrEmpty(n.CHILD_CASE_TYPE), true);



                    target.CASE_TYPE = packingPlan.CASE_TYPE;
                    target.SEQ_NO = _iTallyWorkPackingPlanService.GetMaxSeq(target.PARENT_ID, target.CASE_TYPE, target.CREATE_MODE, target.WORK_ORDER_ID);
                    //把子箱的箱型一体修改
                    details.ForEach(n => { n.CHILD_CASE_TYPE = packingPlan.CASE_TYPE; });
                    // This commit runs before the transaction below is opened; the renumbered
                    // SEQ_NO values are saved by the commit inside that transaction.
                    _unitofWork.Commit(true);

                    var seqNo = 0;
                    var maxSeqPlans = _repo.GetByQuery<tally_work_packing_plan>(n => n.WORK_ORDER_ID == workOrderId && n.CASE_TYPE == orginalType, true).OrderBy(n => n.SEQ_NO);
                    maxSeqPlans.ToList().ForEach(n => n.SEQ_NO = ++seqNo);//重新计算最大值




                }


                using (var transaction = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        _unitofWork.Commit(true);
                        transaction.Commit();

                    }
                    catch (Exception e)
                    {
                        _unitofWork.Reset();
                        transaction.Rollback();
                        throw new BusinessException(e.Message ?? string.Empty);
                    }
                }
            }
        }

        /// <summary>
        /// 平均匹配
        /// </summary>
        /// <param name="TallyWorkPackingPlans"></param>
        /// <param name="tallyWorkOrderDetails"></param>
        public void AveragePacking(List<TallyWorkPackingPlanEditDTO> TallyWorkPackingPlans, List<TallyWorkOrderDetailEditDTO> tallyWorkOrderDetails)
        {
            // Both lists must be non-empty, which also keeps First() below from throwing.
            if (!tallyWorkOrderDetails.Any() || !TallyWorkPackingPlans.Any())
            {
                throw new BusinessException(Resources.TallyWorkErrorNoAny);
            }
            // The work order id is taken from the first plan; it keys the lock and limits the
            // order lines that are loaded.
            var workOrderId = TallyWorkPackingPlans.First().WORK_ORDER_ID;
            using (var quantumLockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("AveragePacking", workOrderId))
            {
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(_unity));
                quantumLockManager.Lock();
                var lineIds = tallyWorkOrderDetails.Select(n => n.LINE_ID).ToList();
                var planIds = TallyWorkPackingPlans.Select(n => n.GUID).ToList();
                // Lines are matched by work order and LINE_ID, and CheckAveragePacking compares
                // the counts to detect lines that were not found.
                var orderDetails = _repo.GetByQuery<tally_work_order_detail>(n => n.WORK_ORDER_ID == workOrderId && lineIds.Contains(n.LINE_ID), true, true);
                var plans = _repo.GetByQuery<tally_work_packing_plan>(n => planIds.Contains(n.GUID), true, true);
                // Validation runs before any quantity is split, so a failed check leaves the
                // loaded entities unchanged.
                CheckAveragePacking(TallyWorkPackingPlans, tallyWorkOrderDetails, orderDetails, plans);
                var details = GeneralPlanDetail(orderDetails, plans);
                using (var transaction = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        foreach (var detail in details)
                        {
                            _iTallyWorkPackingPlanDetailService.Create(detail);
                        }
                        _unitofWork.Commit(true);
                        transaction.Commit();
                    }
                    catch (Exception ex)
                    {
                        _unitofWork.Reset();
                        transaction.Rollback();
                        throw new BusinessException(ex.Message ?? string.Empty);
                    }
                }
            }


        }

        private List<TallyPackingPlanDetailEditDTO> GeneralPlanDetail(List<tally_work_order_detail> orderDetails, List<tally_work_packing_plan> plans)
        {
            var result = new List<TallyPackingPlanDetailEditDTO>();
            var totalCanPackingQty = orderDetails.Sum(n => n.CAN_PACKING_QTY);
            var totalPacking = plans.Count;
            if (totalCanPackingQty == 0)
            {
                throw new BusinessException(Resources.TallyWorkErrorNoCanPackingQty);
            }
            // The per-plan share is rounded down and the remainder goes to the last plan; a total
            // of 10 over 3 plans gives 3, 3 and 4.
            var avgCount = Math.Floor(totalCanPackingQty.GetValueOrDefault() / totalPacking);
            var avgRes = totalCanPackingQty % totalPacking;//余数
            decimal? lastCount = 0;
            decimal? packingQty = 0;
            for (var i = 0; i < totalPacking; i++)
            {
                if (i == totalPacking - 1)//最后一个
                {
                    lastCount = avgCount + avgRes;
                }
                else
                {
                    lastCount = avgCount;
                }
                var guid = plans[i].GUID;
                // Lines are re-sorted by their remaining quantity for each plan, largest first.
                // With lines of 7 and 3 and shares of 3, 3 and 4, plan 1 takes 3 from the 7, and
                // plan 2 takes 3 from the remaining 4. Plan 3 then takes 3 from the 3-line and 1
                // from the last unit.
                foreach (var detail in orderDetails.Where(n => n.CAN_PACKING_QTY > 0).OrderByDescending(n => n.CAN_PACKING_QTY).ToList())
                {
                    // A line gives no more than it has left, so one plan's share can be spread
                    // over several lines.
                    packingQty = lastCount > detail.CAN_PACKING_QTY ? detail.CAN_PACKING_QTY : lastCount;
                    var packingDetail = new TallyPackingPlanDetailEditDTO();
                    packingDetail.Extend(detail);
                    packingDetail.PACKING_PLAN_GUID = guid;
                    packingDetail.PACKING_QTY = packingQty;
                    result.Add(packingDetail);
                    lastCount -= packingQty;
                    // The line's remaining quantity is lowered here, so later plans only see what
                    // is left.
                    detail.CAN_PACKING_QTY -= packingQty;
                    // The plan stops taking from further lines once its share is filled.
                    if (lastCount == 0)//余数都塞完了
                    {
                        break;
                    }
                }
            }
            return result;

        }


        private void CheckAveragePacking(List<TallyWorkPackingPlanEditDTO> TallyWorkPackingPlans, List<TallyWorkOrderDetailEditDTO> tallyWorkOrderDetails, List<tally_work_order_detail> orderDetails, List<tally_work_packing_plan> plans)
        {
            // The found lines must match the requested ones one for one, so unknown or repeated
            // LINE_IDs fail here.
            if (orderDetails.Count != tallyWorkOrderDetails.Count)
            {
                throw new BusinessException(Resources.TallyWorkErrorDetailNoHasExist);
            }
            // Averaging is only allowed when all selected lines carry one SKU.
            if (orderDetails.Select(n => n.SKU_ID).Distinct().Count() != 1)
            {
                throw new BusinessException(Resources.TallyWorkErrorSkuIdAverage);
            }
            if (plans.Count != TallyWorkPackingPlans.Count)
            {
                throw new BusinessException(Resources.TallyWorkErrorPlanNoHasExist);
            }
            // All selected plans must share one PARENT_ID.
            if (plans.Select(n => n.PARENT_ID).Distinct().Count() != 1)
            {
                throw new BusinessException(Resources.TallyWorkErrorPlanNoSameBox);
            }
        }
    }
}
