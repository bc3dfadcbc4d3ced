/*
 * Derives work-order line statuses and work-order totals from the packing plans, the packing
 * details and the QC and weighing marks on those plans. BuildPlanDic loads the plans for a set of
 * case ids, together with their direct children, into the shared _packingPlans field and groups
 * them by work order and parent case. UpdateOrderDetailStatus reads that same _packingPlans field
 * to decide which packing details count for a step. UpdateWorkOrder moves the packing or tally
 * totals by a signed quantity, then hands the work order to UpdateOrderStatus for the step.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.Contract.Enum.WMS7;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO.DTO.CustomsDeclaration;
using SCM.WMS7.DTO.DTO.Manifest;
using SCM.WMS7.DTO.DTO.Search;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService.Abstract;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Data;

namespace SCM.WMS7.Service.CustomsDeclaration{


    /// <summary>
    /// LorrovexService
    /// </summary>
    public partial class LorrovexService : BaseService, ILorrovexService{


        /// <summary>
        /// 根据操作节点更新箱子详表状态
        /// </summary>
        /// <param name="step">节点</param>
        /// <param name="validStatus">共存状态列表</param>

        private void UpdateOrderDetailStatus(int step, List<int> validStatus) {


            // These start empty and are replaced in either branch below, so later steps never see
            // stale values.
            var caseIds = new List<string>();
            var packingActualDetails = new List<tally_packing_actual_detail>();
            var packingPlanDetails = new List<tally_packing_plan_detail>();


            // Plans not flagged "Y" (null included) are treated as root cases. If every loaded
            // plan is a child case, details are matched on CHILD_CASE_ID instead of CASE_ID, and
            // the child plans stand in as the root list.
            var rootPackingList = _packingPlans.Where(n => n.IS_CHILD_CASE_ID != "Y").ToList();
            if (rootPackingList.Count == 0) {

                rootPackingList = _packingPlans.Where(n => n.IS_CHILD_CASE_ID == "Y").ToList();
                caseIds = rootPackingList.Select(n => n.CASE_ID).ToList();
                packingActualDetails = TallyPackingActualDetails.Where(n => caseIds.Contains(n.CHILD_CASE_ID)).ToList();
                packingPlanDetails = TallyPackingPlanDetails.Where(n=>caseIds.Contains(n.CHILD_CASE_ID)).ToList();
            }
            else {

                //获取取当前工作号箱单一级箱号
                caseIds = rootPackingList.Select(n => n.CASE_ID).ToList();

                //获取当前状态下的正常商品集合
                packingActualDetails = TallyPackingActualDetails.Where(n => caseIds.Contains(n.CASE_ID)).ToList();
                packingPlanDetails = TallyPackingPlanDetails.Where(n => caseIds.Contains(n.CASE_ID)).ToList();
            }

            //获取商品订单列表
            var lineIds = packingPlanDetails.Select(s => s.ORDER_LINE_ID).Distinct().ToList();

            //获取搬运商品详表
            var detailList = TallyWorkOrderDetails.Where(w => lineIds.Contains(w.LINE_ID)).ToList();

            // A step value outside the four cases below changes nothing.
            switch (step) {


                case (int)TallyWorkStep.Tally: {

                        foreach (var detail in detailList) {

                            // Packed quantity is summed over the line's actual details. With
                            // ORDER_QTY 10, a sum of 10 gives Tally, 4 gives PartTally and 0 gives
                            // Order. Any sum above zero that differs from ORDER_QTY, including one
                            // above 10, also gives PartTally.
                            var packingQty = packingActualDetails.Where(n => n.ORDER_LINE_ID == detail.LINE_ID).Sum(n => n.PACKING_QTY);
                            if (packingQty > 0 && packingQty == detail.ORDER_QTY) {

                                detail.WORK_STATUS = TallyWorkStatus.Tally;
                                continue;
                            }
                            if (packingQty > 0 && packingQty != detail.ORDER_QTY) {

                                detail.WORK_STATUS = TallyWorkStatus.PartTally;
                                continue;
                            }
                            detail.WORK_STATUS = TallyWorkStatus.Order;
                        }
                        break;
                    }
                case (int)TallyWorkStep.Review: {

                        foreach (var detail in detailList) {

                            // Unlike the other steps, this sums REVIEW_QTY over all
                            // TallyPackingActualDetails rather than the case-filtered list. A zero
                            // total puts the line back to Tally.
                            var reviewQty = TallyPackingActualDetails.Where(n => n.ORDER_LINE_ID == detail.LINE_ID).Sum(n => n.REVIEW_QTY);
                            if (reviewQty > 0 && reviewQty == detail.ORDER_QTY) {

                                detail.WORK_STATUS = TallyWorkStatus.Review;
                                continue;
                            }
                            if (reviewQty > 0 && reviewQty != detail.ORDER_QTY) {

                                detail.WORK_STATUS = TallyWorkStatus.PartReview;
                                continue;
                            }
                            detail.WORK_STATUS = TallyWorkStatus.Tally;

                        }
                    break;
                }
                case (int)TallyWorkStep.Fqc: {

                        foreach (var detail in detailList) {

                            // Both the case and child case ids of the line's details are
                            // collected, so the line matches root plans at either level. A line
                            // with no matching root plan keeps its current status.
                            var caseIdsFqc = packingActualDetails.Where(n => n.ORDER_LINE_ID == detail.LINE_ID).SelectMany(s => new[] { s.CASE_ID, s.CHILD_CASE_ID }).Distinct().ToList();
                            var packingPlans = rootPackingList.Where(w => caseIdsFqc.Contains(w.CASE_ID)).ToList();
                            if (!packingPlans.Any())
                                continue;

                            //所有记录都已质检
                            if(packingPlans.All(a => a.FQC_BY != null)) {

                                detail.WORK_STATUS = TallyWorkStatus.FQC;
                                continue;
                            }

                            //所有记录都没质检
                            if (packingPlans.All(a => a.FQC_BY == null)) {

                                // This relies on the enum ordering. When no matching case is
                                // inspected, a status past Weigh is pulled back to Weigh, and a
                                // lower status is not raised.
                                if (detail.WORK_STATUS > TallyWorkStatus.Weigh) {
                                    detail.WORK_STATUS = TallyWorkStatus.Weigh;
                                }
                                continue;
                            }

                            detail.WORK_STATUS = TallyWorkStatus.PartFQC;
                        }
                        break;
                    }
                case (int)TallyWorkStep.Weigh: {


                        foreach (var detail in detailList) {

                            var caseIdsWeigh = packingActualDetails.Where(n => n.ORDER_LINE_ID == detail.LINE_ID).SelectMany(s => new[] { s.CASE_ID, s.CHILD_CASE_ID }).Distinct().ToList();
                            var packingPlans = rootPackingList.Where(w => caseIdsWeigh.Contains(w.CASE_ID)).ToList();
                            if (!packingPlans.Any())
                                continue;

                            //所有记录都已称重
                            if (packingPlans.All(a => a.GROSS_WGT > 0 && a.WEIGH_BY != null)) {

                                detail.WORK_STATUS = TallyWorkStatus.Weigh;
                                continue;
                            }

                            //所有记录都没称重
                            if (packingPlans.All(a => a.GROSS_WGT == 0 && a.WEIGH_BY == null)) {

                                // The same one-way rollback as the inspection step applies here: a
                                // line past Review returns to Review, and a lower status is not
                                // raised.
                                if (detail.WORK_STATUS > TallyWorkStatus.Review) {
                                    detail.WORK_STATUS = TallyWorkStatus.Review;
                                }
                                continue;
                            }

                            detail.WORK_STATUS = TallyWorkStatus.PartWeigh;
                        }
                        break;
                    }
            }

        }

        /// <summary>
        /// 获取箱子详表
        /// </summary>
        /// <param name="caseIds">箱号列表</param>
        /// <returns></returns>
        private Dictionary<string, Dictionary<string, List<tally_work_packing_plan>>> BuildPlanDic(List<string> caseIds) {


            // This overwrites the shared _packingPlans with the requested cases plus any plans
            // whose parent is one of them. UpdateOrderDetailStatus later reads this field.
            _packingPlans = _repo.GetByQuery<tally_work_packing_plan>(n => caseIds.Contains(n.CASE_ID) || caseIds.Contains(n.PARENT_CASE_ID), true, false);
            var list = _packingPlans.Where(n => caseIds.Contains(n.CASE_ID)).ToList();
            var rootName = "Parent";

            var res = new Dictionary<string, Dictionary<string, List<tally_work_packing_plan>>>();

            foreach (var plans in list.GroupBy(n => n.WORK_ORDER_ID)) {

                // Plans are grouped by PARENT_CASE_ID, and a null or empty parent is keyed as
                // "Parent".
                var dic = plans.GroupBy(n => n.PARENT_CASE_ID).ToDictionary(n => (string.IsNullOrEmpty(n.Key)) ? rootName : n.Key, n => n.ToList());
                var parentCaseId = string.Empty;
                if (dic.ContainsKey(rootName)) {

                    // Each root's entry is replaced with all of its loaded children from
                    // _packingPlans, not only those in the requested list. The "Parent" key is
                    // then dropped. For example, caseIds [A] with children A1 and A2 yields
                    // {workOrder: {A: [A1, A2]}}, and a root with no children maps to an empty
                    // list.
                    foreach (var root in dic[rootName]) {

                        parentCaseId = root.CASE_ID;
                        var childs = _packingPlans.Where(n => n.PARENT_CASE_ID == parentCaseId).ToList();
                        if (dic.ContainsKey(parentCaseId)) {
                            dic[parentCaseId] = childs;
                        }
                        else {
                            dic.Add(parentCaseId, childs);
                        }
                    }
                    dic.Remove(rootName);
                }
                // GroupBy keys are unique, so Add cannot meet a duplicate work-order id here.
                res.Add(plans.Key, dic);
            }
            return res;
        }
   
        /// <summary>
        /// 根据订单总数量更新品检称重总件数
        /// </summary>
        /// <param name="operationStep">操作步骤</param>
        /// <param name="totalQty">总数量</param>
        /// <param name="isForward">是否正向操作</param>
        private void UpdateWorkOrder(int operationStep, decimal totalQty, bool isForward) {


            //包装总件数处理
            if(totalQty > 0) {

                // Totals change only for a positive quantity, but the status update below runs in
                // every case.
                UpdateWorkOrderQty(operationStep, totalQty, isForward);
            }
            UpdateOrderStatus(TallyWorkOrder, operationStep, isForward);
        }

        /// <summary>
        /// 正向操作更新工单
        /// </summary>
        private void UpdateWorkOrder(int operationStep, decimal totalQty) => UpdateWorkOrder(operationStep, totalQty, true);



        /// <summary>
        /// 品检称重数量处理
        /// </summary>
        /// <param name="operationStep">操作节点</param>
        /// <param name="totalQty">总数</param>
        /// <param name="isForward">是否前进</param>
        private void UpdateWorkOrderQty(int operationStep, decimal totalQty, bool isForward) {

            // The sign lets an undo reuse the same arithmetic. For example, TOTAL_PACKING_QTY 20
            // with totalQty 5 gives 25 going forward and 15 going backward.
            var num = isForward ? 1 : -1;

            switch (operationStep) {

                //包装数据处理
                case (int)TallyWorkStep.Packing: {

                    TallyWorkOrder.TOTAL_PACKING_QTY = TallyWorkOrder.TOTAL_PACKING_QTY + (num * totalQty);
                    // The case count is recounted from TallyWorkPackingPlans instead of being
                    // adjusted by the sign.
                    TallyWorkOrder.TOTAL_CASE_QTY = (decimal)TallyWorkPackingPlans.Count();
                    break;
                }
            
                //搬运件数处理
                case (int)TallyWorkStep.Tally: {
                    TallyWorkOrder.TOTAL_TALLY_QTY = TallyWorkOrder.TOTAL_TALLY_QTY + (num * totalQty);
                    break;
                }
                // Review and any other step leave the totals unchanged.
                case (int)TallyWorkStep.Review:

                    break;
                default:
                    break;
            }
        }

    }
}
