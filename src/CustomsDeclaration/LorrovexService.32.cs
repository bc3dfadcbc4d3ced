/*
 * Handles reordering of the packing plans for a tally work order, and the review scan of a
 * consolidated case. Each public entry point takes a named distributed lock scoped to the
 * warehouse and opens a ReadCommitted transaction. It then saves through the repository and unit
 * of work, commits both, or resets and rolls back and rethrows as BusinessException. The review
 * helpers share instance fields (_caseId, _sn, _packingPlan, _allActualDetails, _actualDetails,
 * _packingPlans). SetPackingPlanReviewParam fills the arguments first, and each later helper reads
 * what earlier ones stored, so their call order matters.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Dapper;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using static Quantum.FrameWorkCore.WebUI.C;

using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using SCM.WMS7.Contract.Log.Wms7;
using SCM.WMS7.Contract.Log.Wms7.LogModel;
using SCM.WMS7.Service.Common;
using FunctionStatusProxyService;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.DTO.Dto;
using Quantum.WebApi.Mvc.ServiceFilters;
using System.Linq.Expressions;
using Autofac.Features.Metadata;
using System.Linq;
using Quantum.Framework;
using SCM.WMS7.Service.IService.ITallyWorkOrderService;
using static SCM.WMS7.Service.Common.CommonMethod;
using SCM.WMS7.Service.IService.IPackageWorkService;
using SCM.WMS7.Service.IService.ITallyWorkOrderDetailService;
using SCM.WMS7.Contract.TMS7;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 描  述：集拨装箱及流水服务业务类
    /// </summary>
    public partial class LorrovexService : BaseService, ILorrovexService
    {
        #region 基础接口方法

        /// <summary>
        /// 调整集拨装箱计划序号
        /// </summary>
        /// <param name="TallyWorkPackingPlans"></param>
        /// <exception cref="BusinessException"></exception>
        public void ModifyTallyPackingPlanSeqNo(List<TallyWorkPackingPlanEditDTO> TallyWorkPackingPlans)
        {
            // An empty list is rejected here because First() on the next line would throw on it.
            if (!TallyWorkPackingPlans.Any()) throw new BusinessException(R("NOT_NULL"));
            // The lock and nothing else is keyed by the first plan's WORK_ORDER_ID; the other
            // items' work orders are not compared.
            var workOrderId = TallyWorkPackingPlans.First().WORK_ORDER_ID;

            // The lock name plus the work order id scopes it, and `using var` disposes it when the
            // method returns or throws.
            using var qlm = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("ModifyTallyPackingPlanSeqNo", workOrderId);

            // The warehouse id is set before Lock() so the lock is scoped to the current
            // warehouse.
            qlm.SetWhId(CommonMethod.GetWhGid(_unity));

            qlm.Lock();

            // The transaction starts only after the lock is held.
            using var tx = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);

            try
            {
                foreach (var TallyWorkPackingPlan in TallyWorkPackingPlans)
                {
                    _iTallyWorkPackingPlanService.Save(TallyWorkPackingPlan);

                }

                // The unit of work commits inside the open transaction, so its writes become
                // durable only at tx.Commit.
                _unitofWork.Commit(true);

                tx.Commit();
            }
            catch (Exception ex)
            {
                // Tracked changes are reset and the transaction rolled back; only the exception
                // message is carried into the BusinessException.
                _unitofWork.Reset();

                tx.Rollback();

                throw new BusinessException(ex.Message);
            }
        }

        /// <summary>
        /// 更新理货作业单状态
        /// </summary>
        /// <param name="workOrderId">作业单id</param>
        private void OrderUpdateWorkOrder(string workOrderId)
        {
            Init(workOrderId);

            // The case count is refreshed on every call, even when the status check below returns
            // early.
            TallyWorkOrder.TOTAL_CASE_QTY = _repo.GetQueryableByQuery<tally_work_packing_plan>(n => n.WORK_ORDER_ID == workOrderId, false).Count();

            // Statuses past Order are left unchanged.
            if (TallyWorkOrder.WORK_STATUS > TallyWorkStatus.Order) return;

            var totalQty = _repo.GetQueryableByQuery<tally_work_order_detail>(n => n.WORK_ORDER_ID == workOrderId, false).Sum(n => n.CAN_PACKING_QTY);

            var actualQty = _repo.GetQueryableByQuery<tally_work_order_detail>(n => n.WORK_ORDER_ID == workOrderId, false).Sum(n => n.COMPLETE_PACKING_QTY);


            // If nothing is packed the order is New; otherwise zero remaining packable quantity
            // means Order, else PartOrder. For example, CAN_PACKING_QTY sum 5 with
            // COMPLETE_PACKING_QTY sum 3 gives PartOrder, and 0 with 8 gives Order.
            TallyWorkOrder.WORK_STATUS = actualQty == 0 ? TallyWorkStatus.New : totalQty == 0 ? TallyWorkStatus.Order : TallyWorkStatus.PartOrder;

            // The status row for the Order step is the one whose executor and times are set below.
            var tallyWorkStatus = _repo.Get<tally_work_status>(n => n.ORDER_ID == workOrderId && n.STATUS == TallyWorkStatus.Order, false);

            // Back to New, so the executor and both times are cleared.
            if (TallyWorkOrder.WORK_STATUS == TallyWorkStatus.New)
            {
                tallyWorkStatus.EXECUTE_BY = string.Empty;
                tallyWorkStatus.EXECUTE_B_DATE = null;
                tallyWorkStatus.EXECUTE_E_DATE = null;
            }

            // Partly packed: the executor and start time are set, and the end time is cleared.
            if (TallyWorkOrder.WORK_STATUS == TallyWorkStatus.PartOrder)
            {
                tallyWorkStatus.EXECUTE_BY = _user.UserID;
                tallyWorkStatus.EXECUTE_B_DATE = DateTime.Now;
                tallyWorkStatus.EXECUTE_E_DATE = null;
            }

            // Fully packed: both start and end are stamped with the current time.
            if (TallyWorkOrder.WORK_STATUS == TallyWorkStatus.Order)
            {
                tallyWorkStatus.EXECUTE_BY = _user.UserID;
                tallyWorkStatus.EXECUTE_B_DATE = DateTime.Now;
                tallyWorkStatus.EXECUTE_E_DATE = DateTime.Now;
            }


            AutoFull(tallyWorkStatus);
        }

        /// <summary>
        /// 设置装箱计划
        /// </summary>
        private void SetPackingPlan()
        {
            // A null result is allowed here and is rejected later by CheckPackingPlan.
            _packingPlan = _repo.Get<tally_work_packing_plan>(n => n.CASE_ID == _caseId, false);
        }

        /// <summary>
        /// 设置处理完成的装箱计划
        /// </summary>
        private void SetProcessPackingPlan()
        {
            // Only plans that own at least one currently selected actual detail are kept.
            var planIds = _actualDetails.Select(n => n.PACKING_PLAN_GUID).Distinct().ToList();

            _packingPlans = TallyWorkPackingPlans.Where(n => planIds.Contains(n.GUID)).ToList();
        }

        /// <summary>
        /// 设置该集拨箱下所有的装箱实操
        /// </summary>
        private void SetAllPackingActualDetail()
        {
            // Plan GUIDs cover the case itself and every child case whose PARENT_CASE_ID points to
            // it.
            var guids = _repo.GetQueryableByQuery<tally_work_packing_plan>(n => n.CASE_ID == _caseId || n.PARENT_CASE_ID == _caseId, false).Select(n => n.GUID).ToList();

            // Details already marked IS_REVIEW = "Y" are excluded, so only unreviewed rows count.
            _allActualDetails = TallyPackingActualDetails.Where(n => guids.Contains(n.PACKING_PLAN_GUID) && "Y" != n.IS_REVIEW).ToList();
        }

        /// <summary>
        /// 设置当前装箱实操
        /// </summary>
        private void SetPackingActualDetail()
        {
            // With no sn, no serial numbers and no review type, the whole case is selected. If the
            // type matches none of the branches below, _actualDetails keeps its previous value.
            if (string.IsNullOrEmpty(_sn) && (_serialNos == null || !_serialNos.Any()) && string.IsNullOrEmpty(_reveiewType)) { _actualDetails = _allActualDetails; return; }

            // Serial mode filters by the list and ignores _sn.
            if (_reveiewType == serialNo) { _actualDetails = _allActualDetails.Where(n => _serialNos.Contains(n.SERIAL_NO)).ToList(); return; }

            if (_reveiewType == nineCode) { _actualDetails = _allActualDetails.Where(n => n.NINE_CODE == _sn).ToList(); return; }

            // Child-case mode treats _sn as a CHILD_CASE_ID.
            if (_reveiewType == childCase) { _actualDetails = _allActualDetails.Where(n => n.CHILD_CASE_ID == _sn).ToList(); return; }
        }

        /// <summary>
        /// 检查装箱计划
        /// </summary>
        /// <exception cref="BusinessException"></exception>
        private void CheckPackingPlan()
        {
            if (_packingPlan == null) { throw new BusinessException(R("CASE_ID") + _caseId + "," + R("NOT_EXIST")); }

            // Child cases are reviewed through their parent, not scanned directly.
            if ("Y" == _packingPlan.IS_CHILD_CASE_ID) throw new BusinessException(R("CASE_ID") + _caseId + "," + R("IS_PACKING"));

            // Only cases in Tally or PartReview status can be reviewed.
            if (!new List<int> { TallyWorkStatus.Tally, TallyWorkStatus.PartReview }.Contains(_packingPlan.WORK_STATUS)) { throw new BusinessException(R("CASE_ID") + _caseId + "," + R("NOT_REVIEW")); }

            // Nine-code mode needs a positive quantity; a null _reviewQty compares false here and
            // passes.
            if (_reveiewType == nineCode && _reviewQty <= 0) { throw new BusinessException(R(nineCode) + R("NOT_NULL")); }
        }

        /// <summary>
        /// 检查装箱实操明细
        /// </summary>
        /// <exception cref="BusinessException"></exception>
        private void CheckPackingActualDetail()
        {
            if (_actualDetails == null || !_actualDetails.Any()) { throw new BusinessException(R("ACTUAL_NOT_NULL")); }
        }

        /// <summary>
        /// 设置装箱复核参数
        /// </summary>
        /// <param name="caseId"></param>
        /// <param name="sn"></param>
        /// <param name="reviewQty"></param>
        /// <param name="serialNos"></param>
        private void SetPackingPlanReviewParam(string caseId, string sn = "", decimal? reviewQty = 0, List<string> serialNos = null, string reveiewType = "")
        {
            // This overwrites the shared state that every later review helper reads, so it must
            // run first.
            _caseId = caseId;

            _sn = sn;

            _reviewQty = reviewQty;

            _serialNos = serialNos;

            _reveiewType = reveiewType;
        }
        


        #endregion


        #region 业务方法

        #region 复核扫描

        /// <summary>
        /// 装箱计划复核扫描
        /// </summary>
        /// <param name="caseId"></param>
        /// <param name="sn"></param>
        /// <param name="reviewQty"></param>
        /// <param name="serialNos"></param>
        /// <returns></returns>
        public TallyWorkPackingPlanQueryDTO PackingPlanReviewBySn(string caseId, string sn, decimal? reviewQty, List<string> serialNos, string reveiewType, bool isNew = false)
        {
            // The first lock serializes reviews of the same case.
            using var qlm = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Review", caseId);

            qlm.SetWhId(CommonMethod.GetWhGid(_unity));

            qlm.Lock();

            SetPackingPlanReviewParam(caseId, sn, reviewQty, serialNos, reveiewType);

            PackingPlanReview();

            // After the review, _actualDetails is reloaded with every detail of the case so the
            // SKU lock below covers all of them.
            _actualDetails = TallyPackingActualDetails.Where(n => n.CASE_ID == _caseId).ToList();

            //锁定条件
            var ordAction = _actualDetails.GroupBy(g => g.SKU_ID)?.Select(s => new OrderDetailAction()
            {
                OrderId = s.Key,
                LineId = 0,
            })?.ToList();

            LogEx.LogInfo("锁定货品信息：" + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(ordAction, false));
            // A second lock over the case's SKUs, with an expiry of 300000, guards the post-review
            // processing. PackingPlanReview above runs before both this lock and the transaction.
            using var qlmx = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("ReviewConfirm", ordAction);

            qlmx.SetWhId(CommonMethod.GetWhGid(_unity));
            qlmx.SetExpireTime(300000);
            qlmx.Lock();


            using var tx = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);

            try
            {
                // A success entry is written to the work order operation log inside the
                // transaction.
                AddTallyWorkOrderOperation(_packingPlan.WORK_ORDER_ID, "{1}{2}" + caseId, TallyWorkOrderOperation.Tally_Work_Order_Review + ",CASE_ID", "", true, "", false);

                ReviewAfterProcess(isNew);

                _unitofWork.Commit(true);

                tx.Commit();
            }
            catch (Exception ex)
            {
                _unitofWork.Reset();

                tx.Rollback();

                // The failure entry is written after the rollback, so it is not undone with the
                // failed work.
                AddTallyWorkOrderOperation(_packingPlan.WORK_ORDER_ID, "{1}{2}" + caseId, TallyWorkOrderOperation.Tally_Work_Order_Review + ",CASE_ID", "", false, "", true);

                throw new BusinessException(ex.Message);
            }

            // The returned DTO reflects the in-memory _packingPlan after processing.
            return _packingPlan.Map(new TallyWorkPackingPlanQueryDTO());
        }

        /// <summary>
        /// 更新计划状态
        /// </summary>
        /// <exception cref="BusinessException"></exception>
        private void UpdatePlanStatus()
        {
            // Each child case in the current selection gets its own status, computed from all its
            // unreviewed details.
            foreach (var child in _actualDetails.Where(n => !string.IsNullOrEmpty(n.CHILD_CASE_ID)).GroupBy(n => n.CHILD_CASE_ID))
            {
                var childPlan = _packingPlans.FirstOrDefault(n => n.CASE_ID == child.Key);

                // A child case with no matching plan in _packingPlans aborts the whole review.
                if (childPlan == null) { throw new BusinessException(R("CASE_ID") + child.Key + "," + R("IS_REVIEW")); }

                var childAllDetails = _allActualDetails.Where(n => n.CHILD_CASE_ID == child.Key).ToList();

                // The status is Review when the packed total equals the reviewed total, for
                // example 10 and 10; 10 packed with 6 reviewed gives PartReview.
                childPlan.WORK_STATUS = childAllDetails.Sum(n => n.PACKING_QTY) == childAllDetails.Sum(n => n.REVIEW_QTY) ? TallyWorkStatus.Review : TallyWorkStatus.PartReview;

                childPlan.UPDATED_BY = _user.UserID;

                childPlan.UPDATED_DATE = DateTime.Now;

                childPlan.REVIEW_BY = _user.UserID;

                childPlan.REVIEW_DATE = DateTime.Now;
            }

            // The parent case uses the same rule over all details of the case and its children.
            _packingPlan.WORK_STATUS = _allActualDetails.Sum(n => n.PACKING_QTY) == _allActualDetails.Sum(n => n.REVIEW_QTY) ? TallyWorkStatus.Review : TallyWorkStatus.PartReview;

            _packingPlan.REVIEW_BY = _user.UserID;

            _packingPlan.REVIEW_DATE = DateTime.Now;

            AutoFull(_packingPlan);
        }

        /// <summary>
        /// 更新理货作业单明细状态
        /// </summary>
        private void UpdateWorkOrderDetailStatus()
        {
            // The case's own plan is appended to _packingPlans alongside its child plans.
            _packingPlans.Add(_packingPlan);

            var orderLineIds = _actualDetails.Select(n => n.ORDER_LINE_ID).Distinct().ToList();

            var workOrderId = _packingPlan.WORK_ORDER_ID;

            foreach (var detail in TallyWorkOrderDetails.Where(n => n.WORK_ORDER_ID == workOrderId && orderLineIds.Contains(n.LINE_ID)).ToList())
            {
                // REVIEW_QTY is summed over every actual detail with this ORDER_LINE_ID, not only
                // the current selection. With ORDER_QTY 20, a reviewed sum of 20 gives Review and
                // 12 gives PartReview.
                detail.WORK_STATUS = TallyPackingActualDetails.Where(n => n.ORDER_LINE_ID == detail.LINE_ID).Sum(n => n.REVIEW_QTY) ==
                    detail.ORDER_QTY ? TallyWorkStatus.Review : TallyWorkStatus.PartReview;

                AutoFull(detail);
            }
        }

        #endregion

        #endregion

    }
}
