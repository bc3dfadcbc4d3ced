/*
 * Deletes packing plans or single plan detail rows for a tally work order, returns their packed
 * quantities to the work order lines, and renumbers the plans that remain; it also assigns case
 * numbers and parent case numbers to plan lists. The two public methods take a warehouse-scoped
 * lock and open a ReadCommitted transaction. They then call DeletePlan or DeletePlanDetail,
 * refresh the work order, and commit the unit of work before the transaction. On failure they
 * reset the unit of work, roll back and rethrow as BusinessException. The helpers' own
 * Commit(true) calls happen while that caller transaction is still open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWork.Service;
using Quantum.FrameWork.EFEx;
using Quantum.FrameWork;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Linq.Expressions;
using Quantum.FrameWork.Data.Repository;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using SCM.WMS7.DTO.Result;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.Log;
using Microsoft.EntityFrameworkCore.Storage;
using System.Data;
using Microsoft.Extensions.Options;
using Microsoft.EntityFrameworkCore;
using System.Data.Common;
using SCM.RoleManage.DTO;
using Quantum.FrameWorkCore.Async.Operator;
using SCM.WMS7.ServiceInterface.Common;
using SCM.WMS7.ServiceInterface.IService;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 海关申报 采集备案事件服务
    /// </summary>
    public partial class LorrovexService : BaseService, ILorrovexService
    {
        /// <summary>
        /// 删除包装计划明细
        /// </summary>
        /// <param name="packingPlanDetailGuids"></param>
        public void DeleteTallyPackingPlanDetail(List<string> packingPlanDetailGuids)
        {
            // The using declaration keeps the lock until the method returns, including when it
            // throws.
            using var lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("DeletePlanDetail", string.Empty);
            lockManager.SetWhId(CommonMethod.GetWhGid(_unity));
            // Init and Lock run once per GUID on the same manager, so every requested detail is
            // locked before any row is read.
            foreach (var item in packingPlanDetailGuids)
            {
                lockManager.Init(item);
                lockManager.Lock();
            }
            // GUIDs with no matching row are skipped silently; the method throws only when none of
            // them match.
            var packingPlanDetail = _repo.GetByQuery<tally_packing_plan_detail>(n => packingPlanDetailGuids.Contains(n.GUID));
            if (!packingPlanDetail.Any())
                throw new BusinessException(C.R(""));
            using (var transaction = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                try
                {
                    DeletePlanDetail(packingPlanDetail);
                    // Only the first detail's work order is refreshed, as DeletePlanDetail also
                    // takes its work order from the first detail.
                    OrderUpdateWorkOrder(packingPlanDetail.First().WORK_ORDER_ID);
                    //提交事物
                    _unitofWork.Commit(isUseTransaction: true);
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    // Reset drops the unit of work's pending changes, and Rollback then undoes
                    // anything already sent inside the transaction.
                    _unitofWork.Reset();
                    transaction.Rollback();
                    throw new BusinessException(ex.Message ?? "");
                }
            }
        }

        /// <summary>
        /// 删除包装计划（按单删除）
        /// </summary>
        /// <param name="workOrderId"></param>
        public void DeleteTallyPackingPlanAll(string workOrderId)
        {
            // Unlike the detail delete, this lock is keyed by the work order id, so one lock
            // covers the whole order.
            using var lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("DeletePlanAll", workOrderId);
            lockManager.SetWhId(CommonMethod.GetWhGid(_unity));
            lockManager.Lock();
            // These checks run before the transaction begins, so a failure here throws without a
            // rollback or a failure operation record.
            Init(workOrderId);
            CheckExist();
            SaveBeginEventLog(WorkOrderPreEventCode.WORK_ORDER_PRE_REVOKE_MAKE);
            CheckOrderStatus(new int[] { TallyWorkStatus.New, TallyWorkStatus.PartOrder, TallyWorkStatus.Order });
            // Only plans still in New status are selected; if there are none, DeletePlan throws
            // inside the transaction and the failure path below runs.
            var plans = _repo.GetByQuery<tally_work_packing_plan>(n => n.WORK_ORDER_ID == workOrderId && n.WORK_STATUS == TallyWorkStatus.New);
            using (var transaction = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                try
                {
                    DeletePlan(plans);
                    OrderUpdateWorkOrder(workOrderId);
                    //添加工单操作记录
                    AddTallyWorkOrderOperation(workOrderId, string.Empty, TallyWorkOrderOperation.Revoke_Revoke_Order);
                    //提交事物
                    _unitofWork.Commit(isUseTransaction: true);
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    _unitofWork.Reset();
                    transaction.Rollback();
                    // The failed operation is added after Rollback, so it is not part of the
                    // changes that were just undone.
                    AddTallyWorkOrderOperation(workOrderId, ex.Message, TallyWorkOrderOperation.Revoke_Revoke_Order,"",false,"",true);
                    throw new BusinessException(ex.Message ?? "");
                }
            }
            try
            {
                // The after-event log is in its own try block: if it fails, the error is only
                // logged and the committed delete stands.
                SaveAfterEventLog(WorkOrderEventCode.WORK_ORDER_REVOKE_MAKE);
            }
            catch (Exception ex)
            {
                LogEx.LogError(ex);
            }
        }

        /// <summary>
        /// 删除包装计划
        /// </summary>
        /// <param name="plans"></param>
        void DeletePlan(List<tally_work_packing_plan> plans)
        {
            if (!plans.Any())
                throw new BusinessException(C.R(""));
            // A plan that has left New status blocks the whole batch, not just that plan.
            if (plans.Any(n => n.WORK_STATUS != TallyWorkStatus.New))
                throw new BusinessException(C.R(""));

            var packingPlanGuids = plans.Select(n => n.GUID).ToList();
            var packingPlanDetails = _repo.GetByQuery<tally_packing_plan_detail>(n => packingPlanGuids.Contains(n.PACKING_PLAN_GUID));
            // Case types and the work order id are captured before deletion so the surviving plans
            // of the same case types can be renumbered afterwards.
            var cartTypes = plans.Select(n => n.CASE_TYPE).Distinct().ToList();
            var workOrderId = plans.First().WORK_ORDER_ID;
            if (packingPlanDetails.Any())
            {
                // Deleting the details first also gives their packed quantities back to the work
                // order lines.
                DeletePlanDetail(packingPlanDetails);
            }
            //删除包装计划
            _repo.BatchDelete<tally_work_packing_plan>(n => packingPlanGuids.Contains(n.GUID));
            //提交包装计划删除
            _unitofWork.Commit(true);
            //重新排序
            var workPlans = _repo.GetByQuery<tally_work_packing_plan>(n => n.WORK_ORDER_ID == workOrderId && cartTypes.Contains(n.CASE_TYPE));
            // seqNo restarts at 1 for each case type; for example, remaining SEQ_NO values 1, 3
            // and 4 of one type become 1, 2 and 3.
            var seqNo = 0;
            foreach (var caseType in cartTypes)
            {
                seqNo = 1;
                workPlans.Where(n => n.CASE_TYPE == caseType)
                    .OrderBy(n => n.SEQ_NO).ToList()
                    .ForEach(n => n.SEQ_NO = seqNo++);
            }
            //提交序号更改
            _unitofWork.Commit(true);
        }

        /// <summary>
        /// 删除备案单包装计划详情
        /// </summary>
        /// <param name="planDetails"></param>
        void DeletePlanDetail(List<tally_packing_plan_detail> planDetails)
        {
            // An empty list throws instead of doing nothing; callers that can pass an empty list
            // check for that first.
            if (!planDetails.Any())
                throw new BusinessException(C.R(""));
            var workOrderId = planDetails.First().WORK_ORDER_ID;
            var orderLineIds = planDetails.Select(n => n.ORDER_LINE_ID).Distinct().ToList();
            //获取工单明细
            var orderDetail = _repo.GetByQuery<tally_work_order_detail>(n => n.WORK_ORDER_ID == workOrderId && orderLineIds.Contains(n.LINE_ID));
            //回退数量
            tally_work_order_detail workOrderDetail = null;
            decimal? qty = 0;
            // Quantities are summed per order line; for example, two details of 5 and 3 on line L
            // add 8 to CAN_PACKING_QTY and take 8 from COMPLETE_PACKING_QTY.
            foreach (var detail in planDetails.GroupBy(n => n.ORDER_LINE_ID))
            {
                qty = detail.Sum(n => n.PACKING_QTY);
                workOrderDetail = orderDetail.FirstOrDefault(n => n.WORK_ORDER_ID == workOrderId && n.LINE_ID == detail.Key);
                // A detail whose order line is missing aborts the whole delete, and the caller's
                // transaction rolls it back.
                if (workOrderDetail == null)
                    throw new BusinessException(string.Format(C.R(""), workOrderId, detail.Key));
                workOrderDetail.CAN_PACKING_QTY += qty;
                workOrderDetail.COMPLETE_PACKING_QTY -= qty;
                // The status is recalculated from the adjusted quantities before the detail rows
                // are removed.
                OrderUpdateWorkDetailStatus(workOrderDetail);
            }

            var planDetailGuids = planDetails.Select(n => n.GUID).ToList();
            //删除备案单包装计划明细
            _repo.BatchDelete<tally_packing_plan_detail>(n => planDetailGuids.Contains(n.GUID));
            //提交备案单包装计划明细
            _unitofWork.Commit(true);
        }

        /// <summary>
        /// 修改工单明细状态
        /// </summary>
        /// <param name="detail"></param>
        void OrderUpdateWorkDetailStatus(tally_work_order_detail detail)
        {
            // Lines with a status above 20 keep their status; only their quantities change.
            if (detail.WORK_STATUS > 20)
                return;
            // CAN_PACKING_QTY of 0 gives Order; otherwise COMPLETE_PACKING_QTY of 0 gives New;
            // otherwise PartOrder. For example, can 8 and complete 0 gives New.
            detail.WORK_STATUS = detail.CAN_PACKING_QTY == 0 ? TallyWorkStatus.Order
                : detail.COMPLETE_PACKING_QTY == 0 ? TallyWorkStatus.New : TallyWorkStatus.PartOrder;
        }

        /// <summary>
        /// 批量生成箱号(一般箱)
        /// </summary>
        /// <param name="plans"></param>
        void TallyPackingPlanGeneralCaseId(List<tally_work_packing_plan> plans)
        {
            if (!plans.Any())
                throw new BusinessException(C.R(""));
            // As in DeletePlan, one plan outside New status rejects the whole list.
            if (plans.Any(n => n.WORK_STATUS != TallyWorkStatus.New))
                throw new BusinessException(C.R(""));

            List<string> caseIds = null;
            int generateNum = 0;
            foreach (var item in plans.GroupBy(n => n.IS_CHILD_CASE_ID).ToDictionary(n => n.Key, n => n.ToList()))
            {
                generateNum = item.Value.Count();
                //获取下一个子母箱号
                caseIds = _nextNumberGenService.GenNextNumStr(item.Key == "Y"
                                                        ? "TALLY_WORK_PACKING_PLAN_SKU"
                                                        : "TALLY_WORK_PACKING_PLAN_SPU", generateNum, _unity, _whModel);
                for (int i = 0; i < generateNum; i++)
                {
                    // Numbers are matched to plans by position in the group, so the returned list
                    // must hold at least generateNum entries.
                    item.Value[i].CASE_ID = caseIds[i];
                }
            }
        }

        /// <summary>
        /// 更新母箱号
        /// </summary>
        /// <param name="plans"></param>
        void UpdateParentCaseId(List<tally_work_packing_plan> plans)
        {
            //如果是母箱，自动获取母箱的CASE_ID作为当前箱的PARENT_CASE_ID
            tally_work_packing_plan parentPlan = null;
            // Only child plans ("Y") are updated, grouped by PARENT_ID; each parent is looked up
            // by GUID in this same list.
            foreach (var plan in plans.Where(n => n.IS_CHILD_CASE_ID == "Y").GroupBy(n => n.PARENT_ID))
            {
                parentPlan = plans.FirstOrDefault(n => n.GUID == plan.Key);
                // If the parent is not in the list, PARENT_CASE_ID becomes null. The value is the
                // parent's current CASE_ID, so parent case numbers must already be set.
                plan.ToList().ForEach(n => n.PARENT_CASE_ID = parentPlan?.CASE_ID);
            }
        }

    }
}
