/*
 * Confirms the scans for one case of a tally work order and then brings the case, line and order
 * statuses up to date. TallyConfirm checks the scan quantities and the case's packing plan, then
 * takes a lock on the case id. Inside one ReadCommitted transaction it checks serial-number and
 * nine-code scans against the shipping pick list and the packing already recorded. It then updates
 * child-case plans, inserts the scanned rows and recalculates statuses in a fixed order. On any
 * failure it rolls back, records a failed operation and rethrows.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.InterFace.B2BOrderCheckPA.Service;
using Quantum.Framework;
using AutoMapper;
using MySqlConnector;
using System.Data;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using SCM.WMS7.DTO.CustomsDeclaration.GAT;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using SCM.WMS7.DTO.CustomsDeclaration.LORROVEX;
using System.Data.Common;
using SCM.WMS7.Model.ExtensionModel.CustomsDeclaration.LORROVEX;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class LorrovexService: BaseService, ILorrovexService
    {
        /// <summary>
        /// Sets the work order's status after a tally step from its lines as they are saved now (GetOrderStatus), and saves
        /// the order; callers run it after the line statuses are written.
        /// </summary>
        private void UpdateOrderTallyStatus(string workOrderId, int operationStep)
        {
            var order = _repo.GetByID<tally_work_order>(workOrderId);
            order.WORK_STATUS = GetOrderStatus(workOrderId);
            AutoFillModelData(order);
            _repo.Update(order);
            // This commit runs on the same data context that TallyConfirm opened its transaction
            // on, so it happens while that transaction is still open.
            _unitofWork.Commit();
        }


        /// <summary>
        /// Only rows whose SN_TYPE is CHILD_CASE, SERIAL_NO or NINE_CODE are acted on. The
        /// child-case check further down still groups every row by CHILD_CASE_ID.
        /// </summary>
        public void TallyConfirm(List<TallyPackingConfirmDTO> ScanningInfos, string CaseId, string OrderId)
        {
            CheckScanningQty(ScanningInfos);
            // Takes the first plan row for this order and case. A null result is rejected by
            // CheckCase before the lock is taken.
            var Plan = _repo.GetQueryableByQuery<tally_work_packing_plan>(x => x.WORK_ORDER_ID==OrderId && x.CASE_ID == CaseId).FirstOrDefault();

            CheckCase(CaseId , Plan);
            // The lock is keyed by the case id, so two confirms for the same case cannot overlap.
            // Checks made before this point run without it.
            var lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("TallyConfirm", Plan.CASE_ID);
            try
            {
                lockManager.SetWhId(CommonMethod.GetWhGid(_unity));
                // 1000*60*5 = 300000.
                lockManager.SetExpireTime(1000*60*5);
                lockManager.Lock();
                var shippingOrderId = Plan.SHIPPING_ORDER_ID;
                CheckShippingDiseaseType(shippingOrderId);
                using (var tran = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        //更新条码包装
                        var childCases = ScanningInfos.Where(x => x.SN_TYPE == "CHILD_CASE").ToList();
                        var childSN = ScanningInfos.Where(x => x.SN_TYPE == "SERIAL_NO").ToList();
                        if (childSN.Any()) {
                            CheckSerialNoDiff(OrderId , childSN.Select(x=>x.SN).ToList(), true);
                        }
                        var nineCode = ScanningInfos.Where(x => x.SN_TYPE == "NINE_CODE").ToList();
                        if (null != nineCode && nineCode.Any())
                        {
                            // Nine-code rows join the serial rows so BatchInsert writes both
                            // kinds. They were not part of the CheckSerialNoDiff call above.
                            childSN.AddRange(nineCode);
                            var skuids = nineCode.Select(s => s.SKU_ID).ToList();
                            var nineCodeNOs = nineCode.Select(s => s.SN).ToList();

                            // SKU and code are each matched with their own Contains. A row can
                            // therefore match with one scan's SKU and another scan's code.
                            List<v_shipping_pick_list> packcodeLst =
                            _repo.GetByQuery<v_shipping_pick_list>(x =>
                                    x.SHIPPING_ORDER_ID == shippingOrderId
                                    && skuids.Contains(x.SKU_ID)
                                    && nineCodeNOs.Contains(x.LOT_ATTR06)
                                , true, true).ToList();


                            if (packcodeLst == null || !packcodeLst.Any())
                            {
                                //查询扩展lot6 玖玖玖编码
                                if (packcodeLst == null || !packcodeLst.Any())
                                {
                                    throw new BusinessException("SN" + string.Join(",", nineCodeNOs.ToArray()) + C.R("NOT_MATCH_DATA"));
                                }
                            }
                            //因为存在大小写问题，所以这里判断下没有大小写的玖玖玖编码
                            var lowerPackcode = packcodeLst.Select(s => s.LOT_ATTR06).Distinct().ToList();
                            // List.Contains compares strings exactly. A returned row stored as
                            // "AB1" when the scan was "ab1" fails this check.
                            if (lowerPackcode.Any(a => !nineCodeNOs.Contains(a)))
                            {
                                throw new BusinessException("SN" + string.Join(",", nineCodeNOs.ToArray()) + C.R("NOT_MATCH_UPPER_LOWER"));
                            }
                            var skunineCodeNOs = nineCode.Select(s => s.GUID).ToList();
                            // Holds the quantities already packed for these codes and SKUs in this
                            // order. It feeds the quantity limit in the loop below.
                            var actualNoList = _repo.GetByQuery<tally_packing_actual_detail>(x =>
                                x.WORK_ORDER_ID == OrderId
                                && nineCodeNOs.Contains(x.NINE_CODE)
                                && skuids.Contains(x.SKU_ID)
                            , true, true).ToList();

                            if (Plan.IS_CHILD_CASE_ID == "Y")
                            {

                                // Every scan row is grouped by child case. If any child case
                                // carries more than one distinct SN, the scan is rejected; for
                                // example, rows X and Y both under C1 throw.
                                if (ScanningInfos.GroupBy(g => g.CHILD_CASE_ID).Select(s => s.Select(a => a.SN).Distinct().ToList()).Where(a => a.Count() > 1).Any())
                                {
                                    throw new BusinessException(C.R("PACK_ERROR_NOT_09_TO_ONE_SKU"));
                                }
                            }

                            //判断当前子箱是否已经装过箱了
                            var actualDetail = _repo.GetByQuery<tally_packing_actual_detail>(x =>
                                x.WORK_ORDER_ID == OrderId
                                && !string.IsNullOrWhiteSpace(x.CHILD_CASE_ID) && x.CHILD_CASE_ID == CaseId
                                && !string.IsNullOrWhiteSpace(x.NINE_CODE), true, true).Where(w => !nineCodeNOs.Contains(w.NINE_CODE)).Any();
                            // True when this order already has actual rows for this case id whose
                            // nine code is not among the codes scanned now, meaning the case was
                            // packed with a different code.
                            if (actualDetail)
                            {
                                throw new BusinessException(C.R("PACK_ERROR_NOT_09_TO_ONE_SKU"));
                            }
                            foreach (var item in packcodeLst.GroupBy(g => new{ g.SKU_ID, g.LOT_ATTR06 }))
                            {
                                // For each SKU and code pair, the available quantity is allocated
                                // plus picked plus shipped. For example, 5+3+0 gives 8. That total
                                // must cover the quantity already packed plus this scan; 6 packed
                                // plus 3 scanned is 9, which is more than 8 and throws.
                                var plAry = item.Sum(s => s.ALLOCATED_QTY + s.PICKED_QTY + s.SHIPPED_QTY);
                                var actuallistQty = actualNoList.Where(w => w.SKU_ID == item.Key.SKU_ID && w.NINE_CODE == item.Key.LOT_ATTR06).Sum(s => s.PACKING_QTY);
                                var packQty = nineCode.Where(w => w.SKU_ID == item.Key.SKU_ID && w.SN == item.Key.LOT_ATTR06).Sum(s => s.SCANNING_QTY);
                                if (plAry < (actuallistQty + packQty))
                                {
                                    throw new BusinessException(string.Format(C.R(""), item.Key.LOT_ATTR06));
                                }
                            }
                        }

                        // Each child-case scan row's GUID is read as a packing plan id.
                        BatchUpdate(childCases, OrderId);
                        BatchInsert(childSN, OrderId);
                        //计算是否理货完成
                        CalculationState(Plan, false);
                        //理货完成后更新订单状态
                        UpdateOrderDetailTallyStatus(Plan.WORK_ORDER_ID);
                        //更新整单状态
                        UpdateOrderTallyStatus(Plan.WORK_ORDER_ID, TallyWorkStatus.Tally);

                        // The message is sent only after the plan, line and order statuses have
                        // been written.
                        SendMessage(Plan.WORK_ORDER_ID, C.R("理货完成"), TallyWorkStatus.Tally);
                        // The success record is added before tran.Commit. If the commit fails, the
                        // catch block adds a failure record.
                        AddTallyWorkOrderOperation(Plan.WORK_ORDER_ID, "{1}{2}:" + CaseId, TallyWorkOrderOperation.Tally_Work_Order_Tallying + ",CASE_ID", "", true, "", true);
                        tran.Commit();
                    }
                    catch (Exception ex)
                    {
                        LogEx.LogError(ex);
                        try
                        {
                            // Tracked entities are detached before the rollback and before the
                            // failure record is added. Later writes through this unit of work then
                            // start without the changes from the failed attempt.
                            _unitofWork.Reset();//解除实体
                            tran.Rollback();
                            AddTallyWorkOrderOperation(Plan.WORK_ORDER_ID, "{1}{2}:" + CaseId, TallyWorkOrderOperation.Tally_Work_Order_Tallying + ",CASE_ID", "", false, "", true);
                        }
                        catch (Exception exm)
                        {
                            // Errors during cleanup are only logged, so the original exception is
                            // the one rethrown.
                            LogEx.LogDebug(exm.Message);
                        }
                        // A bare throw keeps the original stack trace.
                        throw;
                    }
                }
            }
            finally
            {
                // The lock is released on success and on failure.
                lockManager?.Dispose();
            }
        }
        /// <summary>
        /// Rejects a missing plan, reporting the case id. Otherwise it requires the plan's shipping
        /// order status to be PartPicked or Picked.
        /// </summary>
        public void CheckCase(string CaseId, tally_work_packing_plan Plan)
        {
            if (Plan == null)
            {
                throw new BusinessException(string.Format(C.R("CASE_NOT_NOT_NOT_ORDER_0_NO_0"), CaseId));
            }

            var shipping = _repo.GetByID<shipping_order>(Plan.SHIPPING_ORDER_ID);
            var AllowStatus = new List<int>() { OrderStatus.PartPicked, OrderStatus.Picked };
            if (!AllowStatus.Contains(shipping.ORDER_STATUS_SC))
            {
                throw new BusinessException(string.Format(C.R("CJB_000012"), Plan.WORK_ORDER_ID));
            }
        }
        /// <summary>
        /// Stores the order in _tallyWorkOrder and then reads TallyWorkOrder. It rejects statuses
        /// below Tally other than Order and PartTally; Tally and higher pass.
        /// </summary>
        private void CheckStatusCanTally(string orderId)
        {

            _tallyWorkOrder = _repo.GetByID<tally_work_order>(orderId);

            if (TallyWorkOrder.WORK_STATUS < TallyWorkStatus.Tally && TallyWorkOrder.WORK_STATUS != TallyWorkStatus.Order && TallyWorkOrder.WORK_STATUS != TallyWorkStatus.PartTally)
            {
                throw new BusinessException(C.R("CJB_000075"));
            }
        }

        /// <summary>
        /// Marks each scanned child case's plan as packed with status Tally and sets its actual
        /// quantity to its planned quantity. It commits once after the loop and does nothing for a
        /// null or empty list.
        /// </summary>
        private void BatchUpdate(List<TallyPackingConfirmDTO> childCases, string OrderId)
        {
            if (childCases != null && childCases.Any())
            {
                foreach (TallyPackingConfirmDTO item in childCases)
                {
                    var plan = _repo.GetByID<tally_work_packing_plan>(item.GUID);
                    plan.IS_PACKING = "Y";
                    plan.WORK_STATUS = TallyWorkStatus.Tally;
                    plan.ACTUAL_QTY = plan.PLAN_QTY;
                    _repo.Update(plan);
                }
                _unitofWork.Commit();
            }
        }
    }

}
