/*
 * Part of the wave pick service that guards picking and gives back allocated stock once lines are
 * picked. The public setters store pick quantity and mode flags that Pick and LpnPick read while
 * they run their checks in a fixed order, lock the task and then hand off to the pick routines.
 * Picked quantities are taken back off ALLOCATED_QTY on the stock rows in several ways: one row at
 * a time through the change tracker, as SQL text that is queued and run later, as a single
 * interpolated statement, or as a grouped batch. Each way rejects an update that would take
 * ALLOCATED_QTY below zero or that matches no stock row.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.Framework.Infrastructure;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Model;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ClauseEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 波次拣配任务
    /// </summary>
    public partial class GarbetroService : BaseService, IGarbetroService, IAppService
    {
        /// <summary>
        /// In async pick mode the task status check is skipped completely.
        /// </summary>
        private void CheckCanPickStatus()
        {
            if (!_isAsyncPick)
            {
                CheckTaskStatus(WaveTaskStatus.Provide, WaveTaskStatus.Picking);

            } 
        }
        private void CheckTaskDetailStatus(decimal? status)
        {
            // Every loaded detail line must have exactly the given status, so one line in any
            // other status fails the whole task.
            if (AllPickTaskDetails.Any(n => n.PICK_STATUS != status))
            {
                var setting = new SysCodeSetting(SysCodeSetting.ORDER_STATUS);
                throw new BusinessException(string.Format(C.R("CustomsDeclaration_000009"), _canPickTaskData.TASK_ID, setting.GetDetailName(status.Value.ToDigit())));
            }
        }
        /// <summary>
        /// The LPN the stock of a pick task line sits under: the line's own LPN, or, for a line whose stock came by
        /// replenishment (REPLENISHMENT_TASK_ID set), the LPN of the stock now at its pick location (re-read from the location).
        /// </summary>
        private string GetInvLpnId(wave_pick_task_detail taskDetail)
        {
            if (string.IsNullOrEmpty(taskDetail.REPLENISHMENT_TASK_ID))
            {
                return taskDetail.LPN_ID;
            }
            var loc = taskDetail.PICK_LOC;
            return _repo.GetQueryableByQuery<inv_lot_loc_lpn_case>(n => n.LOC == loc && n.INV_QTY > 0).Select(n => n.LPN_ID).FirstOrDefault() ?? taskDetail.LPN_ID;
        }

        private inv_lot_loc_lpn_case ReturnInv(wave_pick_task_detail taskDetail)
        {
            var lpnId = GetInvLpnId(taskDetail);
            // The stock row is found by lot, pick location, case and the resolved LPN, so a
            // replenished line matches the stock now at its location and not the LPN it was
            // created with.
            var inv = InvDatas.FirstOrDefault(f => f.LOT == taskDetail.LOT && f.LOC == taskDetail.PICK_LOC && f.CASE_ID == taskDetail.CASE_ID && f.LPN_ID == lpnId);
            if (inv == null)
            {
                throw new BusinessException(C.R("CustomsDeclaration_000010"));
            }
            // Reloads the row from the database before subtracting, so the decrement works on the
            // current allocation and not on the earlier cached copy.
            _repo.Reload(inv); 
            inv.ALLOCATED_QTY = CommonMethod.GetDecReduce(inv.ALLOCATED_QTY, taskDetail.PICKED_QTY);
            // Throws before Update and Commit, so an over-return is never saved.
            if (inv.ALLOCATED_QTY < 0)
            {
                throw new BusinessException(C.R("CustomsDeclaration_000010"));
            }
            _repo.Update(inv);
            _unitofWork.Commit();
            return inv;
        }
        private inv_lot_loc_lpn_case ReturnInv2(wave_pick_task_detail taskDetail)
        {
            // Does the same lookup as ReturnInv, but only queues SQL here; SubmitReturnInv or
            // SubmitReturnInvWrap must be called afterwards for anything to be written.
            var lpnId = GetInvLpnId(taskDetail);
            var inv = InvDatas.FirstOrDefault(f => f.LOT == taskDetail.LOT && f.LOC == taskDetail.PICK_LOC && f.CASE_ID == taskDetail.CASE_ID && f.LPN_ID == lpnId);
            if (inv == null)
            {
                throw new BusinessException("库存不存在:" + taskDetail.LOT + "," + taskDetail.PICK_LOC + "," + lpnId);
            }
            if (returnInvSqls == null)
            {
                returnInvSqls = new List<string>();
            }
            // The ALLOCATED_QTY guard in the WHERE clause makes the update match no row when the
            // allocation is too small, and the submit step treats that as a failure.
            var sql = $"UPDATE INV_LOT_LOC_LPN_CASE SET ALLOCATED_QTY = ALLOCATED_QTY - {taskDetail.PICKED_QTY} WHERE LOT = '{EscapeSqlText(inv.LOT)}' AND LOC = '{EscapeSqlText(inv.LOC)}' AND LPN_ID = '{EscapeSqlText(inv.LPN_ID)}' AND CASE_ID = '{EscapeSqlText(inv.CASE_ID)}' AND ALLOCATED_QTY >= {taskDetail.PICKED_QTY} ";
            returnInvSqls.Add(sql);

            return inv;
        }
        private void SubmitReturnInv()
        {
            if(returnInvSqls == null || returnInvSqls.Count == 0)
            {
                return;
            }
            foreach(var sql in returnInvSqls)
            {
                // Each queued statement must change exactly one row; zero means the stock row was
                // missing or its allocation was too small.
                var count = _unitofWork.DataContext.Database.ExecuteSqlRaw(sql);
                if(count != 1)
                {
                    throw new BusinessException("库存分配数量不足");
                }
            }
        }
        private void SubmitReturnInvWrap()
        {
            if (returnInvSqls == null || returnInvSqls.Count == 0)
            {
                return;
            }
            foreach (var sql in returnInvSqls)
            {
                // Rather than running the statements here, they are handed to UnitOfWorkWrap to
                // run with its own timestamped SQL.
                UnitOfWorkWrap.AppendTimestampSql(sql);
            }
        }
        private void ReturnInvSql(wave_pick_task_detail taskDetail,decimal Qty)
        {
            // Because the string is interpolated as FormattableString, EF Core sends the values as
            // parameters; the detail's own LPN_ID is used, with no replenishment lookup.
            FormattableString sql = $"UPDATE INV_LOT_LOC_LPN_CASE SET ALLOCATED_QTY = ALLOCATED_QTY - {Qty} WHERE LOT = {taskDetail.LOT} AND LOC = {taskDetail.PICK_LOC} AND LPN_ID = {taskDetail.LPN_ID} AND CASE_ID = {taskDetail.CASE_ID} AND ALLOCATED_QTY >= {Qty} ";
            var count = _unitofWork.DataContext.Database.ExecuteSqlInterpolated(sql);
            if (count != 1)
            {
                throw new BusinessException(C.R("CustomsDeclaration_000011"));
            }
        }
        private List<string> BatchReturnInvSql(List<wave_pick_task_detail> taskDetails,bool isExec= true)
        {
            List<string> execSqlList = new List<string>();
            // Lines that share lot, location, LPN, case and replenishment status are merged, and
            // their PICKED_QTY is summed, with null counted as 0. For example, two lines of 3 and
            // 5 on one key give a single statement that subtracts 8.
            var newList = taskDetails.GroupBy(g => new { g.LOT, g.PICK_LOC, g.LPN_ID, g.CASE_ID, g.REPLENISHMENT_STATUS }).ToDictionary(k => k.Key, v => v.Sum(s => s.PICKED_QTY) ?? 0);
            newList.ForEach(f =>
            {
                var lpn = f.Key.LPN_ID;
                // For status "40", the non-empty placeholder REPLENISHMENT_TASK_ID makes
                // GetInvLpnId read the LPN from the stock now at the location.
                if(f.Key.REPLENISHMENT_STATUS == "40")
                {
                    lpn = GetInvLpnId(new wave_pick_task_detail
                    {
                        REPLENISHMENT_TASK_ID = "N/A",
                        PICK_LOC = f.Key.PICK_LOC,
                        LPN_ID = f.Key.LPN_ID
                    });
                }
                execSqlList.Add($"UPDATE INV_LOT_LOC_LPN_CASE SET ALLOCATED_QTY = ALLOCATED_QTY - {f.Value} WHERE LOT = '{EscapeSqlText(f.Key.LOT)}' AND LOC = '{EscapeSqlText(f.Key.PICK_LOC)}' AND LPN_ID = '{EscapeSqlText(lpn)}' AND CASE_ID = '{EscapeSqlText(f.Key.CASE_ID)}' AND ALLOCATED_QTY >= {f.Value} ");
            });
            if (!isExec)
            {
                // When isExec is false, the statements are returned without being run, so the
                // caller can run them.
                return execSqlList;
            }
            // All statements run in a single call and the affected row counts are added up. Three
            // groups must give 3; if one guard fails, the total is 2 and the call throws.
            var count = _unitofWork.DataContext.Database.ExecuteSqlRaw(string.Join(";", execSqlList.ToArray()));
            if (count != newList.Count())
            {
                throw new BusinessException(C.R("CustomsDeclaration_000011"));
            }
            // After a successful run, an empty list is returned, because nothing is left for the
            // caller to execute.
            return new List<string>();
        }

        private vinventory GetInvReadData(wave_pick_task_detail taskDetail)
        {
            var lpnId = GetInvLpnId(taskDetail);
            // Unlike ReturnInv, this returns null when no matching read row exists.
            var inv = InvReadDatas.FirstOrDefault(f => f.LOT == taskDetail.LOT && f.LOC == taskDetail.PICK_LOC && f.CASE_ID == taskDetail.CASE_ID && f.LPN_ID == lpnId);
            return inv;
        }
        public void SetPickQty(decimal qty)
        {
            _pickQty = qty;
        }
        public void SetAutoConverge(bool isAuto)
        {
            _isAutoConverge = isAuto;
        }
        public void LpnPick()
        {
            TaskExist();
            CheckTaskType(WavePickTaskMode.PICK_TASK);
            CheckTaskByUser();
            CheckProvideStatus();
            CheckTaskDetailStatus((decimal)OrderStatus.New);
            CheckTaskDetailsExist();
            // The expected pick quantity is taken from all task lines, so CheckPickQty below
            // passes only when the pickable lines add up to the same total.
            SetPickQty(AllPickTaskDetails.Sum(n => n.PICKED_QTY) ?? 0);
            // The lock is keyed by task ID and scoped to the warehouse, and disposing it when the
            // using block ends releases it. Assignment, the quantity check and the pick all run
            // while it is held.
            using (var quantumLockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("PickTask", _canPickTaskData.TASK_ID))
            {
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(_unity));
                quantumLockManager.Lock();
                if (string.IsNullOrEmpty(_canPickTaskData.ASSIGN_BY))
                {
                    AssignTask();
                }
                CheckPickQty();
                DoLpnPick();
            }
        }
        public void SetScanType(bool IsScanPick)
        {
            _IsScanPick = IsScanPick;
        }
        public void SetAsyncPick(bool IsAsyncPick)
        {
            _isAsyncPick = IsAsyncPick;
        }
        public void SetCheckNowUser(bool IsCheckNowUser)
        {
            _isCheckNowUser = IsCheckNowUser;
        }
        private void CheckScanPickLogo()
        {
            if (_IsScanPick)
            {
                // In scan mode, every pickable line must have WAVE_PICK_TASK_DETAIL_UDF10 filled;
                // a single empty value rejects the whole pick.
                if(CanPickTaskDetails.Any(a => string.IsNullOrEmpty(a.WAVE_PICK_TASK_DETAIL_UDF10)))
                {
                    throw new BusinessException(C.R("CustomsDeclaration_000012"));
                }
            }
        }
        /// <summary>
        /// 拣货
        /// </summary>
        public void Pick()
        {
            TaskExist();
            CheckTaskByUser();
            CheckCanPickStatus();
            // Only an unassigned task is locked, and a New task is moved to Provide and committed
            // at once, before the detail and quantity checks run.
            if (string.IsNullOrEmpty(_canPickTaskData.ASSIGN_BY))
            {
                LockTask();
                if (_canPickTaskData.TASK_STATUS == WaveTaskStatus.New)
                {
                    _canPickTaskData.TASK_STATUS = WaveTaskStatus.Provide;
                    _unitofWork.Commit();
                }
            }
            CheckTaskDetailsExist();
            //扫描拣货校验
            CheckScanPickLogo();
            CheckPickQty();
            DoPick();
        }
        private void CheckPickQty()
        {
            // The comparison is exact, so the quantity the caller set must equal the sum of
            // PICKED_QTY over the pickable lines.
            if (_pickQty != CanPickTaskDetails.Sum(s => s.PICKED_QTY))
            {
                throw new BusinessException(C.R("CustomsDeclaration_000013"));
            }
        }

        private void CheckTaskType()
        {
            if (!string.IsNullOrEmpty(_taskPickType))
            {
                // When the configured type is empty or not numeric, the type check is silently
                // skipped.
                if (int.TryParse(_taskPickType, out int type))
                {
                    CheckTaskType((WavePickTaskMode)type);
                }
            }
        }

        private void CheckTaskType(WavePickTaskMode type)
        {
            // The task's type code is compared as a string with the enum ordinal written as text,
            // so ordinal 1 matches only the code "1".
            if (_canPickTaskData.PICK_TASK_TYPE != type.Ordinal().ToString())
            {
                var setting = new SysCodeSetting(SysCodeSetting.WAVE_PICK_TASK_TYPE);
                throw new BusinessException(string.Format(C.R("CustomsDeclaration_000014"), C.R("CustomsDeclaration_000015"), _canPickTaskData.TASK_ID, C.R("PICK_TASK_TYPE"), setting.GetDetailName(_canPickTaskData.PICK_TASK_TYPE), setting.GetDetailName(type.Ordinal().ToString())));
            }
        }

        private void CheckTaskTypes(params string[] types)
        {
            // The task type must be one of the given codes. The error message shows the task's
            // type name and the names of all allowed types joined by commas.
            if (!types.Contains(_canPickTaskData.PICK_TASK_TYPE))
            {
                var setting = new SysCodeSetting(SysCodeSetting.WAVE_PICK_TASK_TYPE);
                throw new BusinessException(string.Format(C.R("CustomsDeclaration_000014"), C.R("CustomsDeclaration_000015"), _canPickTaskData.TASK_ID, C.R("PICK_TASK_TYPE"), setting.GetDetailName(_canPickTaskData.PICK_TASK_TYPE), string.Join(",", types.Select(p => setting.GetDetailName(p)).ToList())));
            }
        }
    }
}
