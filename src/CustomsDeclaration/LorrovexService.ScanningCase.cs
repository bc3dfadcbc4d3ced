/*
 * Checks a scanned packing case and lists what is still to be tallied in it. ScanningCase finds
 * the case's packing plan. It throws a BusinessException if the plan is missing, if its work
 * status cannot be tallied, or if CheckOrderQty finds that the tally order and shipping order
 * quantities disagree. It then reads the planned and actually packed detail rows. A case whose
 * IS_CHILD_CASE_ID is "N" also reports its child cases, and only its own details not tied to a
 * child case are counted. The result is a list of anonymous objects: CASE rows first, then one SKU
 * row per planned SKU.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.IService;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.DTO.Common;
using SCM.WMS7.DTO.DTO.CustomsDeclaration;
using SCM.WMS7.DTO.DTO.Tally;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using SCM.WMS7.DTO.Enum;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.WebUI;
using Microsoft.AspNetCore.Http;
using SCM.Contract.Cloud.IService;
using Newtonsoft.Json;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 简述合箱即时计算service
    /// </summary>
    public partial class LorrovexService : BaseService, ILorrovexService
    {
        /// <summary>
        /// Returns true only when the tally order, the shipping order and both detail sets exist,
        /// the overall quantities match, and the per-SKU comparison finds no mismatch. Otherwise it
        /// returns false.
        /// </summary>
        private bool CheckOrderQty(tally_work_packing_plan Plan)
        {
            string TallyOrderId = Plan.WORK_ORDER_ID;
            string ShippingOrderId = Plan.SHIPPING_ORDER_ID;
            tally_work_order TallyOrder = _repo.GetByID<tally_work_order>(TallyOrderId);
            var ShippingOrder = _repo.GetByID<shipping_order>(ShippingOrderId);
            List<tally_work_order_detail> TallyOrderDetails = _repo.GetByQuery<tally_work_order_detail>(x => x.WORK_ORDER_ID == TallyOrderId, true, true);
            // Closed and cancelled shipping lines are left out, so they do not count toward the
            // shipping quantity.
            var invalidstatus = new List<int>() { OrderOptionStep.Closed, OrderOptionStep.Cancelled };
            var ShippingOrderDetails = _repo.GetByQuery<shipping_order_detail>(x => x.SHIPPING_ORDER_ID == ShippingOrderId&& !invalidstatus.Contains(x.ORDER_STATUS_SC), true, true);
            // A missing order, or an order with no details, falls through to false.
            if (TallyOrder != null && ShippingOrder != null && TallyOrderDetails.Any() && ShippingOrderDetails.Any())
            {
                // The grand totals are compared first, and the per-SKU check only runs when they
                // are equal.
                if (Convert.ToDecimal(TallyOrderDetails.Sum(x => x.ORDER_QTY)) == Convert.ToDecimal(ShippingOrderDetails.Sum(x => x.ORDER_QTY)))
                {
                    // Each dictionary maps SKU_ID to the total ORDER_QTY for that SKU, so several
                    // lines for one SKU are added together.
                    var TallyOrderDetaildic = TallyOrderDetails.GroupBy(x => x.SKU_ID).ToDictionary(x => x.Key, y => y.Sum(z => z.ORDER_QTY));
                    var ShippingOrderDetaildic = ShippingOrderDetails.GroupBy(x => x.SKU_ID).ToDictionary(x => x.Key, y => y.Sum(z => z.ORDER_QTY));
                    // A shipping SKU is kept when it has no tally entry or a different tally
                    // quantity. The check passes only if nothing is kept. Example: totals are 10
                    // and 10, but SKU A is 6 on the tally side and 4 on the shipping side. A is
                    // kept, and the method returns false.
                    if ((ShippingOrderDetaildic.Where(x =>
                    {
                        if (TallyOrderDetaildic.ContainsKey(x.Key))
                        {
                            decimal? TallyQty = TallyOrderDetaildic[x.Key];
                            decimal? ShippingQty = x.Value;
                            return TallyQty != ShippingQty ? true : false;
                        }
                        else
                        {
                            return true;
                        }
                    }).Union(ShippingOrderDetaildic.Where(x =>
                    {
                        if (ShippingOrderDetaildic.ContainsKey(x.Key))
                        {
                            decimal? TallyQty = ShippingOrderDetaildic[x.Key];
                            decimal? ShippingQty = x.Value;
                            return TallyQty != ShippingQty ? true : false;
                        }
                        else
                        {
                            return true;
                        }
                    }))).ToDictionary(x => x.Key, x => x.Value).Count == 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The checks run in order: plan lookup, then work status, then quantity match, then
        /// CheckStatusCanTally. Each one throws before any detail rows are read.
        /// </summary>
        public List<object> ScanningCase(string CASE_ID)//箱,理货委托单ID,出仓单ID,
        {
            var resultList = new List<object>();
            // Only plans in the New or PartTally work status can be scanned.
            var WorkStatusList = new List<int>() { TallyWorkStatus.New,TallyWorkStatus.PartTally };
            var Plan = _repo.GetQueryableByQuery<tally_work_packing_plan>(x => x.CASE_ID == CASE_ID, true).FirstOrDefault();
            if (Plan == null)
            {
                throw new BusinessException(C.R(RequestResult.CASEIDErrorCode));
            }

            if (!WorkStatusList.Contains(Plan.WORK_STATUS))
            {
                throw new BusinessException(C.R(RequestResult.CaseTargetStatusErrorCode));
            }

            if (!CheckOrderQty(Plan))
            {
                throw new BusinessException(C.R(RequestResult.TallyOrderShippingOrderQtyErrorCode));
            }

            // This is called with the plan's work order ID after the quantity check has passed.
            CheckStatusCanTally(Plan.WORK_ORDER_ID);
            List<tally_packing_plan_detail> Tallyplan = new List<tally_packing_plan_detail>();
            List<tally_packing_actual_detail> Tallyactual = new List<tally_packing_actual_detail>();
            string IS_MAIN_CASE_ID = "Y";
            // IS_MAIN_CASE_ID is "Y" by default. An IS_CHILD_CASE_ID that is null, empty or any
            // value other than "N" goes to the else branch.
            if (!string.IsNullOrEmpty(Plan.IS_CHILD_CASE_ID)&&Plan.IS_CHILD_CASE_ID.Equals("N"))
            {
                IS_MAIN_CASE_ID = "N";
                // These are the plans whose PARENT_CASE_ID is this case. Each becomes a CASE row
                // with COUNT 1 and no SKU data.
                var ChildBoxList = _repo.GetQueryableByQuery<tally_work_packing_plan>(x => x.PARENT_CASE_ID == CASE_ID, true);
                // Only details with an empty CHILD_CASE_ID are read, so items already inside child
                // cases are not counted here.
                Tallyplan = _repo.GetByQuery<tally_packing_plan_detail>(x => x.CASE_ID == CASE_ID && string.IsNullOrEmpty(x.CHILD_CASE_ID), true, true);
                Tallyactual = _repo.GetByQuery<tally_packing_actual_detail>(x => x.CASE_ID == CASE_ID && string.IsNullOrEmpty(x.CHILD_CASE_ID), true, true);

                foreach (var item in ChildBoxList)
                {
                    resultList.Add(
                        new
                        {
                            CASE_ID = item.CASE_ID,
                            COUNT = 1,
                            SKU_NAME = "",
                            SHIP_QTY = 0,
                            ITEM_TYPE = "CASE",
                            SKU_ID = "",
                            SHIPPING_ORDER_ID = Plan.SHIPPING_ORDER_ID,
                            WORK_ORDER_ID = Plan.WORK_ORDER_ID,
                            MAIN_CASE_ID = CASE_ID,
                            CHILD_CASE_ID = "",
                            IS_MAIN_CASE_ID = "N",
                            WORK_ORDER_REMARK = TallyWorkOrder.WORK_ORDER_REMARK
                        });
                }
            }
            else
            {
                // Here the scanned ID is matched against CHILD_CASE_ID in the detail tables.
                Tallyplan = _repo.GetByQuery<tally_packing_plan_detail>(x => x.CHILD_CASE_ID == CASE_ID, true, true);
                Tallyactual = _repo.GetByQuery<tally_packing_actual_detail>(x => x.CHILD_CASE_ID == CASE_ID, true, true);
            }

            var Plandic = new Dictionary<string, List<tally_packing_plan_detail>>();
            var Actualdic = new Dictionary<string, List<tally_packing_actual_detail>>();
            // The dictionaries stay empty when no rows were found, and the SKU loop below then
            // adds nothing.
            if (Tallyplan != null && Tallyplan.Any())
            {
                Plandic = Tallyplan.GroupBy(x => x.SKU_ID).ToDictionary(x => x.Key, y => y.ToList());
            }

            if (Tallyactual != null && Tallyactual.Any())
            {
                Actualdic = Tallyactual.GroupBy(x => x.SKU_ID).ToDictionary(x => x.Key, y => y.ToList());
            }

            // Only planned SKUs produce rows, so a SKU found only in the actual details is not
            // reported.
            if (Plandic.Any())
            {
                foreach (var item in Plandic)
                {
                    // COUNT is the planned quantity minus the packed quantity for the SKU.
                    // Example: plan rows of 5 and 3 with 2 already packed give COUNT 6. A SKU with
                    // no actual rows keeps an ActualSum of 0.
                    var PlanSum = item.Value.Sum(x => x.PACKING_QTY);
                    decimal ActualSum = 0;
                    if (Actualdic.Any() && Actualdic.ContainsKey(item.Key))
                    {
                        ActualSum = Convert.ToDecimal(Actualdic[item.Key].Sum(x => x.PACKING_QTY));
                    }

                    // In SKU rows, CASE_ID carries the SKU_ID key, and SKU_ID carries the GUID of
                    // the first plan detail in the group.
                    resultList.Add(
                        new
                        {
                            CASE_ID = item.Key,
                            COUNT = PlanSum - ActualSum,
                            SKU_NAME = item.Value.FirstOrDefault().SKU_NAME,
                            SHIP_QTY = 0,
                            ITEM_TYPE = "SKU",
                            SHIPPING_ORDER_ID = Plan.SHIPPING_ORDER_ID,
                            SKU_ID = item.Value.FirstOrDefault().GUID,
                            WORK_ORDER_ID = Plan.WORK_ORDER_ID,
                            MAIN_CASE_ID = CASE_ID,
                            CHILD_CASE_ID = item.Value.FirstOrDefault().CHILD_CASE_ID,
                            IS_MAIN_CASE_ID = IS_MAIN_CASE_ID,
                            WORK_ORDER_REMARK = TallyWorkOrder.WORK_ORDER_REMARK
                        });
                }
            }
            // The list is empty when there are no child cases and no planned details.
            return resultList;
        }
    }
}
