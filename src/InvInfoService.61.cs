/*
 * Derives a move order's header status from its detail lines and process steps, stamps the process
 * rows to match, and manually allocates one move detail line against a list of picks.
 * ManualAllocate validates the order and line, then in one database transaction adds each pick's
 * quantity to the line, inserts a pick detail, posts inventory and logs it. It finishes by calling
 * UpdateOrderStatus, which sets _order.MOVE_STATUS_SC and hands off to UpdateOrderProcess. The
 * methods share _order, Details, Processes, Process and PrevProcess, and the header status is set
 * before process rows are stamped.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Linq;


namespace SCM.WMS7.Service
{
    public partial class InvInfoService: BaseService, IOutboundInfoService
    {
        #region 公共方法

        #region 第二期

        /// <summary>
        /// 根据订单明细、单据进度情况自动更新订单状态
        /// 采用下限调整的方式更新状态,该更新业务会继续采用当前的更新模式。
        /// </summary>
        protected virtual void UpdateOrderStatus(int step,bool isCancel,bool isReloadDetail = false)
        {
            // Stays false for Closed and for the all-lines-agree case; UpdateOrderProcess uses it
            // to keep the current step open.
            bool isPart = false;
            if (step == InvMoveStatus.Closed)
            {
                // Closing skips the detail analysis; the header takes Closed whatever the lines
                // say.
                _order.MOVE_STATUS_SC = step;
            }
            else
            {
                if (isReloadDetail)
                {
                    // ManualAllocate passes false, so the line it has just changed in memory is
                    // what gets counted below.
                    Details.ForEach(f => _repo.Reload(f));
                    Processes.ForEach(f => _repo.Reload(f));
                }
                //明细状态
                var detailStatus = Details.Select(n => n.MOVE_STATUS_SC).Distinct().ToList();
                // The order is partial when lines disagree, or when their one shared status is no
                // process step. Details must hold at least one line, because detailStatus[0] is
                // read when there is a single distinct status.
                isPart = detailStatus.Count > 1 || !Processes.Any(n => n.STATUS == detailStatus[0]);
                if (isPart)
                {
                    SysCodeSetting setting = new SysCodeSetting(SysCodeSetting.INV_MOVE_STATUS, _unity);
                    int maxDetailStatus = detailStatus.Max();

                    if (Processes.Any(n => n.STATUS == maxDetailStatus))
                    {
                        var sysDetail = setting.GetDetail(maxDetailStatus.ToString());

                        // Steps back to the code just before the highest line status in SEQ_NO
                        // order: with codes at SEQ_NO 10, 20 and 30 and the highest status at 30,
                        // the code at 20 becomes the header. Last throws if no code sorts lower.
                        _order.MOVE_STATUS_SC = Convert.ToInt32(setting.Details.OrderBy(n => n.SEQ_NO).Last(n => n.SEQ_NO < sysDetail.SEQ_NO).SYS_CODE);
                    }
                    else
                    {
                        // A highest status that matches no process step is used as is.
                        _order.MOVE_STATUS_SC = maxDetailStatus;
                    }
                }
                else
                {
                    // With all lines agreeing on a process step, a cancel falls back to the
                    // previous step's status and anything else moves to the requested step.
                    _order.MOVE_STATUS_SC = isCancel ? PrevProcess.STATUS : step;
                }
            }
            // Runs with the new header status before UpdateOrderProcess, which compares every
            // row's SEQ_NO against Process.SEQ_NO.
            ResetProcess(_order.MOVE_STATUS_SC);

            //成功操作之后更新单据进度
            UpdateOrderProcess(isCancel, isPart);
        }

        /// <summary>
        /// Stamps process rows relative to the current step: later rows are cleared, the current
        /// row is opened or completed, earlier rows keep their times.
        /// </summary>
        private void UpdateOrderProcess(bool isCancel, bool isPartStatus)
        {
            foreach (var item in Processes)
            {
                if (_order.MOVE_STATUS_SC.Equals(InvMoveStatus.Closed))
                {
                    // On Closed, only the Closed row is stamped, with begin and end both set to
                    // now.
                    if (item.STATUS != _order.MOVE_STATUS_SC) continue;
                    item.EXECUTE_E_DATE = DateTime.Now;
                    item.EXECUTE_B_DATE = item.EXECUTE_E_DATE;
                    item.EXECUTE_BY = loginUser.UserID;
                }
                else if (item.SEQ_NO > Process.SEQ_NO && (item.SEQ_NO.HasValue && Process.SEQ_NO.HasValue))
                {
                    // Already empty later rows are skipped so AutoFillModelData does not touch
                    // them.
                    if (item.EXECUTE_E_DATE == null && item.EXECUTE_B_DATE == null && string.IsNullOrEmpty(item.EXECUTE_BY))
                        continue;
                    item.EXECUTE_E_DATE = null;
                    item.EXECUTE_B_DATE = null;
                    item.EXECUTE_BY = null;

                }
                else if (item.SEQ_NO == Process.SEQ_NO &&
                    !isCancel)
                {
                    #region 保留未完整的部分操作生成部分状态的时间


                    // A partial status records a start time once and clears any end time, leaving
                    // the step in progress.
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
                        item.EXECUTE_BY = loginUser.UserID;
                    }
                    else
                    #endregion
                    {
                        // A complete step gets equal begin and end times.
                        item.EXECUTE_E_DATE = DateTime.Now;
                        item.EXECUTE_B_DATE = item.EXECUTE_E_DATE;
                        item.EXECUTE_BY = loginUser.UserID;
                    }
                }
                else
                {
                    // Earlier rows, rows without SEQ_NO, and the current row on cancel are left as
                    // they are.
                    continue;
                }
                // Only rows changed above reach this call.
                CommonMethod.AutoFillModelData(item, _unity, true);
            }
        }



        #endregion
        #region 分配


        /// <summary>
        /// Validation failures before the transaction throw to the caller; failures inside it
        /// return one SyncResult with IS_OK "N".
        /// </summary>
        public List<SyncResult> ManualAllocate(List<ShippingPickDetailQueryDTO> pickList, string moveid, string lineid)
        {
            List<SyncResult> list = new List<SyncResult>();

            var transRepo = _unity.Resolve<InvTransRecord>();
            var invCommon = _unity.Resolve<InvCommonMethod>();
            var invFunc = _unity.Resolve<InvFunction>();
            var logService = _unity.Resolve<IOperationLogProcessor>();
            var moveRepo = _unity.Resolve<CrudRepository<inv_move>>();
            var moveDetailRepo = _unity.Resolve<CrudRepository<inv_move_detail>>();
            var movePickDetailRepo = _unity.Resolve<CrudRepository<inv_move_pick_detail>>();
            var locService = _unity.Resolve<ILocationService>();
            var whConfig = _unity.Resolve<WHConfigQueryDTO>();

            // Both the order and the chosen line must be in one of these statuses.
            var newStatus = new int[] { InvMoveStatus.New, InvMoveStatus.PartAllocated, InvMoveStatus.PartConfirmed }; 

            // The move order named by moveid (as InvMoveService.SetData loads it).
            _order = _repo.GetByID<inv_move>(moveid);
            // A missing order resets with 0 before CheckExist runs.
            ResetProcess(_order?.MOVE_STATUS_SC ?? 0);

            CheckExist();

            CheckOrderStatus(newStatus);

            _invcommonMethod.CheckInvMoveStatus(_unity, _order.MOVE_ID, InvMoveStatus.Allocated);

            CheckMoveDetail();
            CheckWavePickTaskDoing();

            // The line is matched by numeric LINE_ID, and this is the same object held in Details,
            // so changes to it flow into UpdateOrderStatus.
            var detail = Details.FirstOrDefault(d => d.LINE_ID == Convert.ToDecimal(lineid));

            if (!newStatus.Contains(detail.MOVE_STATUS_SC))
            {
                throw new BusinessException(C.R("Inv_000212"));
            }

            CheckMoveDetailCanManualAllocate(detail);

            decimal originMoveQty = CommonMethod.GetDecReduce(detail.MOVE_QTY, detail.MOVE_ALLOCATED_QTY, detail.MOVE_CONFIRM_QTY);
            // Picks with no ALLOCATED_QTY count as zero.
            decimal pickListTotalQty = pickList.Sum(p => p.ALLOCATED_QTY.GetValueOrDefault());

            // With 10 left on the line and picks totalling 12, the call throws before any write.
            if (originMoveQty < pickListTotalQty)
            {
                throw new BusinessException(string.Format(C.R("Inv_000213"), originMoveQty, pickListTotalQty));
            }


            Func<IEnumerable<inv_move_pick_detail>, List<LocStrategyData>> getLocStrategyDataFunc = (IEnumerable<inv_move_pick_detail> d) =>
            {
                return d.Select(s => new LocStrategyData
                {
                    Qty = s.MOVE_QTY,
                    LpnId = s.TO_LPN_ID,
                    CaseId = s.TO_CASE_ID,
                    SkuId = s.SKU_ID,
                    OwnerId = s.OWNER_ID,
                    Loc = s.TO_LOC,
                    KeyLot = s.KEY_LOT,
                    OrderId = s.MOVE_ID
                }).ToList();
            };
            // Materialized before the loop, so it holds only New pick rows that existed before
            // this call, not the ones inserted below.
            var getLocStrategyData = getLocStrategyDataFunc(movePickDetailRepo.
                          GetByQuery(q => q.MOVE_ID == moveid && q.MOVE_STATUS_SC == InvMoveStatus.New));
            // An empty pickList still updates the line, the header status and the assign fields,
            // and returns "Y".
            using (IDbContextTransaction trans = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    foreach (var item in pickList)
                    {
                        // The line's allocated quantity and status are updated per pick, so each
                        // status reflects the running total.
                        detail.MOVE_ALLOCATED_QTY = CommonMethod.GetDecPlus(detail.MOVE_ALLOCATED_QTY, item.ALLOCATED_QTY);
                        detail.MOVE_STATUS_SC = invCommon.GetInvMoveDetailStatus(moveid, lineid, _unity, detail);
                        // Only ALLOCATED_QTY comes from the pick entry; locations, LPN, case, SKU
                        // and lot come from mapping the move detail.
                        inv_move_pick_detail pd = WmsAutoMapper.Mapper.Map<inv_move_pick_detail>(detail);
                        // "N" formatting gives 32 hex digits without hyphens.
                        pd.GUID = Guid.NewGuid().ToString("N");
                        pd.MOVE_ID = _order.MOVE_ID;
                        pd.MOVE_STATUS_SC = InvMoveStatus.New;
                        pd.MOVE_QTY = item.ALLOCATED_QTY;
                        CommonMethod.ConvertNULL(pd);
                        CommonMethod.AutoFillModelData(pd, _unity, true);

                        // The target location is checked for pre-allocation against the existing
                        // pick rows before the insert.
                        locService.LocValidateCheck(pd.TO_LOC, LocStrategyOperationType.PreAllocation,
                            LocStrategyBusinessType.WMSMove, new LocStrategyData
                            {
                                Qty = pd.MOVE_QTY,
                                LpnId = pd.TO_LPN_ID,
                                CaseId = pd.TO_CASE_ID,
                                SkuId = pd.SKU_ID,
                                OwnerId = pd.OWNER_ID,
                                Loc = pd.TO_LOC,
                                KeyLot = pd.KEY_LOT,
                                OrderId = pd.MOVE_ID
                            }, getLocStrategyData);

                        movePickDetailRepo.Insert(pd);

                        // Posts the allocated quantity to inventory as a move allocation for the
                        // new pick row.
                        transRepo.ExecuteSpInventory(_unitofWork, pd, "inv_move_pick_detail", "N", InvOperationType.MoveAllocate, Convert.ToDecimal(item.ALLOCATED_QTY));
                        logService.Log(new OperationInfo
                        {
                            BussnessId = _order.MOVE_ID,
                            Operation = Operation.Allocation,
                            OperationModule = OperationModule.MOVE,
                            Status = OperationStatus.Success
                        });
                    }
                    // The line is saved once after all picks, then the header status is recomputed
                    // with step Allocated.
                    moveDetailRepo.Update(detail);
                    UpdateOrderStatus(InvMoveStatus.Allocated, false);
                    _order.MOVE_ASSIGN_BY = loginUser.UserID;
                    _order.MOVE_ASSIGN_DATE = DateTime.Now;
                    moveRepo.Update(_order);
                    // The unit of work is committed before the transaction, so both sets of
                    // changes land together.
                    _unitofWork.Commit(true);

                    trans.Commit();
                    list.Add(new SyncResult
                    {
                        IS_OK = "Y"
                    });
                }
                catch (Exception ex)
                {
                    // A failed rollback is only logged, so the original error message still
                    // reaches the result.
                    try
                    {
                        trans.Rollback();
                        _unitofWork.Reset();
                    }
                    catch (Exception re)
                    {
                        LogEx.LogDebug(re.Message);
                    }
                    list.Add(new SyncResult
                    {
                        IS_OK = "N",
                        ERROR_MSG = ex.Message
                    });
                }
            }
            return list;
        }


        #endregion


        #endregion
    }
}
