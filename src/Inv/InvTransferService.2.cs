/*
 * Checks stock for confirmed transfer picks, and recomputes a transfer order's status from its
 * detail lines and process steps, then stamps or clears execution dates on each step.
 * CheckInventoryNoChange throws a business error when stock at a pick's target is missing or
 * short. UpdateOrderStatus sets the order status, then calls ResetProcess, UpdateOrderProcess and
 * the operation-flow helper in that order, so step stamps follow the new status and the flow text
 * follows the stamped steps. All of these work on the order, detail, pick and process collections
 * held on the service instance.
 */
using System;
using System.Linq;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using System.Linq.Expressions;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.ViewModels;
using System.Text.Json;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.RemoteService;
using Quantum.FrameWorkCore.CommonModels;

namespace SCM.WMS7.Service.Inv
{
    /// <summary>
    /// 仓库库存管理-库存移位 业务处理
    /// </summary>
    public partial class InvTransferService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IInvTransferService
    {
        /// <summary>
        /// 检查库存的是否发生改变
        /// </summary>
        private void CheckInventoryNoChange()
        {
            // Locations for all distinct target locations are loaded in one query, so the loop
            // does not query once per pick.
            var locids = PickDetails.Select(s => s.TO_LOC).Distinct().ToList();
            var Locations = _repo.GetByQuery<location>(q => locids.Contains(q.LOC));
            foreach (var pick in PickDetails)
            {
                if (pick.TRANSFER_STATUS_SC == InvTransferStatus.Confirmed)
                {
                    var lpnId = pick.TO_LPN_ID;
                    var loc = Locations.FirstOrDefault(f => f.LOC == pick.TO_LOC);
                    // When the target location's IS_LOSE_ID is "Y", the stock row is looked up
                    // under LPN id "N/A" instead of the pick's TO_LPN_ID.
                    if (loc != null && loc.IS_LOSE_ID == "Y")
                        lpnId = "N/A";
                    // Lot, location, LPN and case id must all match; an available quantity equal
                    // to the transfer quantity, such as 8 and 8, passes.
                    var invtory = _repo.Get<vinventory>(n => n.LOT == pick.TO_LOT && n.LOC == pick.TO_LOC && n.LPN_ID == lpnId && n.CASE_ID == pick.TO_CASE_ID, false);
                    //如果没有发现库存,或者可用量小于转移量，则报错
                    if (invtory != null && !(invtory.AVAILABLE_QTY < pick.TRANSFER_QTY))
                        continue;
                    else
                        throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("Inv_000143"));
                }
            }
        }
        /// <summary>
        /// 更新订单状态
        /// </summary>
        protected virtual void UpdateOrderStatus(int step, bool isCancel = false, bool isReloadDetail = false, int status = 0)
        {
            bool isPartStatus = false;

            // Closing skips the detail aggregation, and the order takes Closed directly.
            if (step == InvTransferStatus.Closed)
            {
                _order.TRANSFER_STATUS_SC = step;
            }
            else
            {
                if (isReloadDetail)
                {
                    Details.ForEach(f => _repo.Reload(f));
                    Processes.ForEach(f => _repo.Reload(f));
                }
                var detailStatus = Details.Select(n => n.TRANSFER_STATUS_SC).Distinct().ToList();

                // The order is partial when details differ, or when their one shared status
                // matches no process step; details at 20 and 30, for example, are partial.
                isPartStatus = detailStatus.Count > 1 || !Processes.Any(n => n.STATUS == detailStatus[0]);
                if (isPartStatus)
                {
                    var status_codes = new SysCodeSetting(SysCodeSetting.TRANSFER_STATUS, _unity);
                    var maxDetailStatus = detailStatus.Max();
                    if (Processes.Any(n => n.STATUS == maxDetailStatus))
                    {
                        SCM.WMS7.Model.Models.sys_code_detail detail = status_codes.GetDetail(maxDetailStatus.ToString());
                        // If the highest detail status is a process step, the order takes the code
                        // just before it by SEQ_NO, so it stays one step behind the furthest
                        // detail.
                        _order.TRANSFER_STATUS_SC = Convert.ToInt32(status_codes.Details.OrderBy(n => n.SEQ_NO).Last(n => n.SEQ_NO < detail.SEQ_NO).SYS_CODE);
                    }
                    else
                        _order.TRANSFER_STATUS_SC = maxDetailStatus;
                }
                else
                {
                    // All details share a status that matches a step, so a cancel falls back to
                    // PrevProcess's status; otherwise the order takes the step passed in.
                    _order.TRANSFER_STATUS_SC = isCancel ? PrevProcess.STATUS : step;
                }
            }
            // A positive status argument replaces the order status only in the ResetProcess call;
            // the order field keeps its value.
            ResetProcess(status > 0 ? status : _order.TRANSFER_STATUS_SC);
            UpdateOrderProcess(isCancel, isPartStatus);

            _order.INV_TRANSFER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(_order.TRANSFER_ID, _order.INV_TRANSFER_OPERATION_FLOW, Processes, "INVTRANSFER", false);

        }
        /// <summary>
        /// 更新流程状态
        /// </summary>
        private void UpdateOrderProcess(bool isCancel, bool isPartStatus)
        {
            foreach (var process in Processes)
            {
                // On close, only the step whose status is Closed is stamped, with begin and end
                // both set to now.
                if (_order.TRANSFER_STATUS_SC.Equals(InvTransferStatus.Closed))
                {
                    if (process.STATUS != _order.TRANSFER_STATUS_SC)
                        continue;
                    process.EXECUTE_E_DATE = DateTime.Now;
                    process.EXECUTE_B_DATE = process.EXECUTE_E_DATE;
                    process.EXECUTE_BY = loginUser.UserID;
                }
                else
                {
                    //清空以后的执行状态
                    if (process.SEQ_NO > Process.SEQ_NO)
                    {
                        // Later steps that are already empty are skipped, so AutoFillModelData
                        // does not run on them.
                        if (process.EXECUTE_E_DATE.HasValue == false && process.EXECUTE_B_DATE.HasValue == false && string.IsNullOrEmpty(process.EXECUTE_BY))
                            continue;
                        process.EXECUTE_E_DATE = null;
                        process.EXECUTE_B_DATE = null;
                        process.EXECUTE_BY = null;
                    }
                    else if (process.SEQ_NO == Process.SEQ_NO && !isCancel)
                    {
                        // Partial progress keeps any existing begin time, clears the end time and
                        // leaves the step open.
                        if (isPartStatus)
                        {
                            if (process.EXECUTE_B_DATE == null)
                                process.EXECUTE_B_DATE = DateTime.Now;
                            if (process.EXECUTE_E_DATE != null)
                                process.EXECUTE_E_DATE = null;
                            process.EXECUTE_BY = loginUser.UserID;
                        }
                        else
                        {
                            // Full completion stamps begin and end with the same instant.
                            process.EXECUTE_E_DATE = DateTime.Now;
                            process.EXECUTE_B_DATE = process.EXECUTE_E_DATE;
                            process.EXECUTE_BY = loginUser.UserID;
                        }
                    }
                    else
                        continue;
                }
                // Only steps that were stamped or cleared reach this line, because every skipped
                // step continues before it.
                CommonMethod.AutoFillModelData(process, _unity);
            }
        }

    }
}
