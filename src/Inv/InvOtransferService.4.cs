/*
 * Maintains the header status and step records of an ownership-transfer order, and runs the
 * order's confirmation. UpdateOrderStatus works out the header status from the requested step and
 * the statuses of the detail lines. It then calls ResetProcess with that status, and
 * UpdateOrderProcess sets or clears each process step's execution dates and user. Last, the
 * header's operation-flow value is rebuilt from the processes. Confirm validates the order outside
 * any transaction, runs ConfirmMain inside a database transaction and sends the confirmation
 * message after the commit. Confirm reports outcomes as SyncResult entries instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Transactions;
using Autofac;
using Dapper;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.Core.Extensions;
using Quantum.Framework.EntityFrameworkCore.UnitOfWork;
using Quantum.Framework.Extensions;
using Quantum.Framework.Infrastructure.Repositories;
using Quantum.Framework.WebApp.Mvc;
using Quantum.Message;
using SCM.Contract.Common;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.Enum;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Inv;
using SCM.WMS7.DTO.Mobile;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Sto;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService.Sto;
using static SCM.WMS7.Service.Common.CommonMethod;
using static SCM.WMS7.Service.Common.InvLockIdContants;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Sto;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.IService;
using Microsoft.EntityFrameworkCore.Storage;


namespace SCM.WMS7.Service.Inv
{
    public partial class InvOtransferService : IIInvOtransferService 
    {
        /// <summary>
        /// 更改订单状态表头状态
        /// </summary>
        /// <param name="isCancel">是否为取消指令</param>
        /// <param name="isReloadDetail">是否重获取一遍</param>
        protected virtual void UpdateOrderStatus(int step, bool isCancel = false, bool isReloadDetail = false)
        {
            var isPartStatus = false;

            // Closed and Voided skip the detail analysis: the header takes the step as given, and
            // isPartStatus stays false.
            if (step == InvOtransferStatus.Closed || step == InvOtransferStatus.Voided)
            {
                _order.OTRANSFER_STATUS_SC = step;
            }
            else
            {
                if (isReloadDetail)
                {
                    // Reloading refreshes the details and processes from the repository, so the
                    // status comparison below uses stored values rather than in-memory ones.
                    Details.ForEach(f => _repo.Reload(f));
                    Processes.ForEach(f => _repo.Reload(f));
                }

                //取明细出库单的状态
                var detailStatus = Details.Select(n => n.OTRANSFER_STATUS_SC).Distinct().ToList();
                //存在明细状态与出库单状态不一般情况
                isPartStatus = detailStatus.Count > 1 || !Processes.Any(n => n.STATUS == detailStatus[0]);
                //有明细的时候,改成明细最大值
                if (isPartStatus)
                {
                    //获取出库单状态的系统代码信息
                    var status = new SysCodeSetting(SysCodeSetting.OTRANSFER_STATUS, _unity);
                    //单据最后一步需要做成部分状态，其他的排除
                    var maxDetailStatus = !isCancel && step == InvOtransferStatus.CostCheck ? InvOtransferStatus.CostCheck : detailStatus.Max();

                    // The header is partial when the details disagree, or when their shared status
                    // matches no process step. On a forward CostCheck step, CostCheck is used
                    // instead of the highest detail status. If the chosen status is a process
                    // step, the header takes the code just before it in SEQ_NO order. For example,
                    // with codes at SEQ_NO 10, 20 and 30 and the chosen status at 30, the header
                    // gets the code at 20.
                    if (Processes.Any(n => n.STATUS == maxDetailStatus))
                    {
                        var detail = status.GetDetail(maxDetailStatus.ToString());
                        _order.OTRANSFER_STATUS_SC = Convert.ToInt32(
                            status.Details.OrderBy(n => n.SEQ_NO)
                            .Last(n => n.SEQ_NO < detail.SEQ_NO).SYS_CODE);
                    }
                    else
                    {
                        // A status with no matching process step is stored directly as the header
                        // status.
                        _order.OTRANSFER_STATUS_SC = maxDetailStatus;
                    }
                }
                else
                {
                    // When all details agree, a forward step is stored as given, while a cancel
                    // rolls the header back to PrevProcess's status.
                    _order.OTRANSFER_STATUS_SC = !isCancel ? step : PrevProcess.STATUS;
                }
            }

            // ResetProcess runs with the new header status before UpdateOrderProcess, which
            // compares each step's SEQ_NO against Process.
            ResetProcess(_order.OTRANSFER_STATUS_SC);
            UpdateOrderProcess(isCancel, isPartStatus);

            //保存头表流程
            _order.INV_OTRANSFER_OPERATION_FLOW = GetOperationFlowStatus(_order.OTRANSFER_ID, _order.INV_OTRANSFER_OPERATION_FLOW, this.Processes, "INVOTRANSFER", false);
        }
        /// <summary>
        /// 更改订单流程状态
        /// </summary>
        /// <param name="isCancel">是否为取消指令</param>
        /// <param name="isPartStatus">是否为部分流程</param>
        private void UpdateOrderProcess(bool isCancel, bool isPartStatus)
        {
            foreach (var item in Processes)//更改订单流程状态
            {
                // For Voided or Closed, only the step whose STATUS equals the header status is
                // stamped, with begin and end both set to now. Every other step is left untouched.
                if (_order.OTRANSFER_STATUS_SC.Equals(InvOtransferStatus.Voided) || _order.OTRANSFER_STATUS_SC.Equals(InvOtransferStatus.Closed))//当为出库单状态为关闭或取消或已取消
                {
                    if (item.STATUS != _order.OTRANSFER_STATUS_SC)
                    {
                        continue;
                    }

                    item.EXECUTE_E_DATE = DateTime.Now;
                    item.EXECUTE_B_DATE = item.EXECUTE_E_DATE;
                    item.EXECUTE_BY = User.UserID;

                    AutoFillModelData(item, _unity, true, true, null);
                    continue;
                }

                // Later steps that carry any execution date or user are cleared, so going back to
                // an earlier step leaves no later step looking done.
                if (item.SEQ_NO > Process.SEQ_NO && (item.EXECUTE_E_DATE != null || item.EXECUTE_B_DATE != null || !string.IsNullOrEmpty(item.EXECUTE_BY)))//当前操作单步骤的序号大于当前步骤的序号，并存在开始结束操作时间
                {
                    item.EXECUTE_E_DATE = item.EXECUTE_B_DATE = null;
                    item.EXECUTE_BY = null;
                    AutoFillModelData(item, _unity, true, true, null);
                    continue;
                }

                // Only the current step is stamped, and never on a cancel, so a cancel only clears
                // later steps.
                if (item.SEQ_NO != Process.SEQ_NO || isCancel)
                {
                    continue;
                }

                // A partial status marks the step as started but not finished: an existing begin
                // date is kept, and the end date is cleared.
                if (isPartStatus)
                {
                    if (item.EXECUTE_B_DATE == null)
                    {
                        item.EXECUTE_B_DATE = DateTime.Now;
                    }

                    if (item.EXECUTE_E_DATE != null)
                    {
                        item.EXECUTE_E_DATE = null;
                    }
                    item.EXECUTE_BY = User.UserID;
                }
                else
                {
                    item.EXECUTE_E_DATE = DateTime.Now;
                    item.EXECUTE_B_DATE = item.EXECUTE_E_DATE;
                    item.EXECUTE_BY = User.UserID;
                }

                AutoFillModelData(item, _unity, true, true, null);
            }
        }
 
 

        public List<SyncResult> Confirm()
        {
            List<SyncResult> result = new List<SyncResult>();
            var step = InvOtransferStatus.Confirmed;
            try
            {
                // Any validation failure returns an N result before a transaction is opened. The
                // order must be PartAllocated, Allocated, CostCheck or PartConfirmed, and must
                // pass the flow check and the wave-pick task check.
                CheckExist();
                CheckOrderStatus(InvOtransferStatus.PartAllocated, InvOtransferStatus.Allocated, InvOtransferStatus.CostCheck, InvOtransferStatus.PartConfirmed);
                CheckFlow(step, false);

                //检查锁定行为
                CheckWavePickTaskDoing();
            }
            catch (Exception ex)
            {
                result.Add(new SyncResult { IS_OK = "N", ERROR_MSG = ex.Message });
                return result;
            }
            using (var trans = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    ConfirmMain();                 
                    // SendConfirmMessage follows Commit, so the message is only reached once the
                    // commit has returned.
                    trans.Commit();

                    //发送消息
                    SendConfirmMessage();
                    result.Add(new SyncResult { IS_OK = "Y", DATA_ID = _order.OTRANSFER_ID });
                    return result;
                }
                catch (Exception ex)
                {
                    try
                    {
                        // A failure during reset or rollback is logged at debug level and
                        // swallowed, so the original error is still reported to the caller.
                        _unitofWork.Reset();
                        trans.Rollback();
                    }
                    catch (Exception roEx)
                    {

                        LogEx.LogDebug(roEx.Message);
                    }
                    // The original error goes to the log and to three text records (message, stack
                    // trace, inner exception), then is returned with the order ID.
                    LogEx.LogInfo(C.R("Inv_000144") + ex.Message);
                    SCM.WMS7.Service.Common.CommonMethod.InsertTxt($"货权转移确认异常，Message，{ex.Message}");
                    SCM.WMS7.Service.Common.CommonMethod.InsertTxt($"货权转移确认异常，StackTrace，{ex.StackTrace}");
                    SCM.WMS7.Service.Common.CommonMethod.InsertTxt($"货权转移确认异常，InnerException，{ex.InnerException}");
                    result.Add(new SyncResult { IS_OK = "N", DATA_ID = _order.OTRANSFER_ID, ERROR_MSG = ex.Message });
                    return result;
                }
            }
        }
    }
}
