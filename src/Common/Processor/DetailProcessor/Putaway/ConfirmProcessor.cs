/*
 * Confirms putaway task lines for a receipt, or reverses confirmed ones, and keeps inventory,
 * inventory transactions and putaway detail status in step. Before calling Process or Cancel, the
 * caller fills Data with the tasks, and can optionally set a confirmed quantity per task, an
 * actual location and the ignore-detail flag. Process validates the tasks, may first move them to
 * the actual location, splits off an unconfirmed remainder task where less than the full quantity
 * was confirmed, and marks the tasks Complete. It then writes transactions and inventory,
 * recalculates detail status and the SKU's last putaway location, and commits. Cancel checks that
 * the target inventory still covers each task, removes its putaway QC details, sets it back to
 * Processing and writes reversing transactions and inventory, then may restore TO_LOC from the LPN
 * pallet position.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework.Core.EFExtend;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DataRecordProcess.Config;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Device;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.DetailProcessor.Putaway
{
    /// <summary>
    /// Single-use processor: the setters store state in fields that Process, Cancel and their
    /// helpers all read, so each instance handles one batch of tasks.
    /// </summary>
    public class ConfirmProcessor : InboundPutawayDetailAbstractProcessor
    {
        public ConfirmProcessor(IWmsWorkContext unity) : base(unity)
        {
            // Resolved once here, but Process and Cancel each initialize it for the order owner
            // before using it.
            this.locationManager = unity.Resolve<ILocationManager>();
        }

        /// <summary>
        /// Confirmed quantity per task. A task not found in it is confirmed for its full
        /// PUTAWAY_QTY, with no check and no split.
        /// </summary>
        private Dictionary<putaway_task_detail, decimal> ProcessData { get; set; }

        /// <summary>
        /// When true, Process skips Init and UpdatePutawayDetail skips the detail status
        /// recalculation; Cancel calls Init regardless.
        /// </summary>
        private bool ignorePutawayDetail;

        private ILocationManager locationManager;

        /// <summary>
        /// Filled only by LoadInvData in Cancel, and read by CheckInventory; it is null in Process.
        /// </summary>
        private List<inv_lot_loc_lpn_case> _nowInvDatas;

        /// <summary>
        /// Resolved only in Cancel, so CheckPtQc must not run before that.
        /// </summary>
        private IQcProcessService qcProcess;

        /// <summary>
        /// 设置处理数据
        /// </summary>
        public void SetProcessData(List<putaway_task_detail> processData)
        {
            Data = processData;
        }

        public void SetProcessData(Dictionary<putaway_task_detail, decimal> processData)
        {
            ProcessData = processData;
        }

        /// <summary>
        /// 设置实际上架库位
        /// </summary>
        private string actualLoc;

        /// <summary>
        /// Read only by ChangePutawayLoc; an empty or null value leaves every task at its planned
        /// TO_LOC.
        /// </summary>
        public void SetActualLoc(string actualLoc)
        {
            this.actualLoc = actualLoc;
        }

        /// <summary>
        /// The order matters: validation, then the location change, then per-task split and status,
        /// then inventory, then the remainder tasks, detail status, SKU location and commit.
        /// </summary>
        protected override void Process()
        {
            CheckHasProcessData();

            CheckExist();

            CheckReceiptStatus();

            if (!ignorePutawayDetail)
            {
                Init(Data.Select(n => n.PT_LINE_ID).Distinct().ToArray());
            }
            // Must come before CheckTaskPTStatus and the loop, which use Order and the gray box
            // calls of locationManager.
            locationManager.Initialize(Order.OWNER_ID);
            foreach (var item in Data)
            {
                // Throws on the first task whose status does not fit IsForward, before anything is
                // changed.
                CheckTaskPTStatus(item);
            }

            var loginUser = UserSession.UserContext.GetLoginUser();

            // Reserves two transaction ids per task, matching the FetchInvTranId(2) inside
            // InsertTrans.
            PrepareTranIds(Data.Count * 2);

            #region inv_lot

            var invLotIds = Data.Select(n => n.LOT).Distinct().ToList();
            // Lots are fetched once for all tasks and matched by LOT in the loop; a missing lot
            // passes null to InsertTrans.
            var invLots = _cacheLotData.GetInvLots(invLotIds);

            #endregion

            //实际库位
            ChangePutawayLoc();

            var unConfirmTasks = new List<putaway_task_detail>();
            foreach (var task in Data)
            {
                // 转换确认量取值
                CheckConfirmQty(task);

                // Example: PUTAWAY_QTY 10 confirmed as 6 gives a remainder task of 4, and this
                // task drops to 6 before its transactions and inventory are written.
                var unConfirmTask = GenerateUnConfirmTask(task);
                if (unConfirmTask != null)
                {
                    unConfirmTasks.Add(unConfirmTask);
                    task.PUTAWAY_QTY -= unConfirmTask.PUTAWAY_QTY;
                }

                task.PT_STATUS_SC = ProcessStatus.Complete;
                task.CONFIRM_BY = loginUser.UserID;
                task.CONFIRM_DATE = DateTime.Now;

                task.UPDATED_BY = loginUser.UserID;
                task.UPDATED_DATE = DateTime.Now;

                // In gray box mode the physical location is recorded against the LPN, and TO_LOC
                // is replaced with the virtual location before the transaction and inventory steps
                // read it.
                if (locationManager.IsGrayBoxMode)
                {
                    locationManager.UpdateLpnPhysicsLoc(task.LPN_ID, task.TO_LOC);
                    task.TO_LOC = locationManager.GetVirtualLoc(task.LPN_ID, task.TO_LOC);
                }

                InsertTrans(task, invLots.FirstOrDefault(n => n.LOT == task.LOT));

                UpdateInventory(task);

                _unitofWorkWrap.Update(task);
            }

            #region 上架任务产生余量

            // Remainder tasks are added only after the loop, through the wrapper or directly to
            // the context, depending on IsEnableUnitOfWorkWrap.
            if (IsEnableUnitOfWorkWrap)
            {
                _unitofWorkWrap.Insert(unConfirmTasks);
            }
            else
            {
                _unitofWork.DataContext.putaway_task_detail.AddRange(unConfirmTasks);
            }

            #endregion

            #region    更新Detail状态

            UpdatePutawayDetail();

            #endregion

            #region 更新物料货位

            // Every SKU location gets the TO_LOC of the last task in Data, read after any gray box
            // replacement.
            UpdataSkuLoc(skuLoc => skuLoc.LAST_PT_LOC = Data.Last().TO_LOC);

            #endregion

            Commit(false);
        }

        /// <summary>
        /// Only rejects a confirmed quantity above PUTAWAY_QTY; an equal or smaller one passes, and
        /// a smaller one is split off later.
        /// </summary>
        private void CheckConfirmQty(putaway_task_detail task)
        {
            if (ProcessData == null || !ProcessData.ContainsKey(task))
            {
                return;
            }

            var confirmQty = ProcessData[task];
            if (confirmQty > task.PUTAWAY_QTY)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}[{3}]上架确认量[{4}]超过上架量[{5}]"), C.R("RECEIPT_ID"), task.RECEIPT_ID, C.R("PT_LINE_ID"), task.PT_LINE_ID, ProcessData[task], task.PUTAWAY_QTY));
            }
        }

        /// <summary>
        /// Returns a copy carrying the unconfirmed part, or null when the task has no entry or is
        /// fully confirmed.
        /// </summary>
        private putaway_task_detail GenerateUnConfirmTask(putaway_task_detail task)
        {
            if (ProcessData == null || !ProcessData.ContainsKey(task))
            {
                return null;
            }

            var confirmQty = ProcessData[task];

            //如果上架任务量大于确认量，生成一条新的未确认记录
            if (confirmQty < task.PUTAWAY_QTY)
            {
                var newTask = task.Map<putaway_task_detail, putaway_task_detail>();

                // A fresh GUID keeps the copy a separate row from the task it was mapped from.
                newTask.GUID = CommonMethod.GenerateGUID();

                newTask.PUTAWAY_QTY = task.PUTAWAY_QTY - ProcessData[task];
                newTask.Extend(new UDFSettingDTO(), "PTD_", true, null);

                //拆分RF任务保留设备信息
                if (!Options.IsSplitKeepDeviceInfo)
                {
                    newTask.ResetTaskData();
                }

                return newTask;
            }
            return null;
        }

        /// <summary>
        /// The four Contains filters are independent, so the result can include unrelated
        /// lot/location/LPN/case combinations; CheckInventory matches on all four fields.
        /// </summary>
        private void LoadInvData()
        {
            var lotIds = Data.Select(s => s.TO_LOT).Distinct().ToList();
            var locIds = Data.Select(s => s.TO_LOC).Distinct().ToList();
            var lpnIds = Data.Select(s => s.TO_LPN_ID).Distinct().ToList();
            var caseIds = Data.Select(s => s.TO_CASE_ID).Distinct().ToList();

            _nowInvDatas = _repo.GetByQueryAsync<inv_lot_loc_lpn_case>(q => lotIds.Contains(q.LOT) && locIds.Contains(q.LOC) && lpnIds.Contains(q.LPN_ID) && caseIds.Contains(q.CASE_ID), true, true).Result;
        }

        /// <summary>
        /// Mirrors Process for reversal: no split, no location change, and inventory is checked
        /// before it is reversed.
        /// </summary>
        public override void Cancel()
        {
            CheckHasProcessData();

            CheckExist();

            CheckReceiptStatus();

            Init(Data.Select(n => n.PT_LINE_ID).Distinct().ToArray());

            locationManager.Initialize(Order.OWNER_ID);

            qcProcess = _unity.Resolve<IQcProcessService>(QcFlow.PtQc);

            foreach (var item in Data)
            {
                CheckTaskPTStatus(item);
            }

            var loginUser = UserSession.UserContext.GetLoginUser();

            PrepareTranIds(Data.Count * 2);

            LoadInvData();

            foreach (var item in Data)
            {
                CheckInventory(item);

                CheckPtQc(item);

                item.PT_STATUS_SC = ProcessStatus.Processing;
                item.CONFIRM_BY = null;
                item.CONFIRM_DATE = null;

                item.UPDATED_BY = loginUser.UserID;
                item.UPDATED_DATE = DateTime.Now;

                // Only the "T" value is changed to "N"; other sync flags are kept.
                if (item.IS_EDI_SYNC_FLG == "T")
                {
                    item.IS_EDI_SYNC_FLG = "N";
                }

                CancelSaveTrans(item);

                UpdateInventory(item);
            }

            UpdatePutawayDetail();

            // Runs after inventory is reversed, so the TO_LOC change only affects the task data
            // that is saved later.
            GrayBox();
        }

        /// <summary>
        /// 从托盘
        /// </summary>
        /// <returns></returns>
        private void GrayBox()
        {
            //开关没开
            if (!CacheSysSetting.IsSettingSwitchOn(_unity, "SYS-10189", null, false))
            {
                return;
            }

            // Tasks without an LPN are left out of the query, and the FirstOrDefault below then
            // finds no match for them.
            var lpnIds = Data.Select(s => s.TO_LPN_ID).Where(w => !CommonMethod.CheckIsNull(w)).Distinct().ToList();
            var lpnModels = _repo.GetByQueryAsync<lpn>(q => lpnIds.Contains(q.LPN_ID), true, false).Result;

            Data.ForEach(f =>
            {
                //库位托盘表主键唯一，需要取第一个
                var model = lpnModels.FirstOrDefault(b => b.LPN_ID == f.TO_LPN_ID);
                if (model != null)
                {
                    if (!string.IsNullOrWhiteSpace(model?.PALLET_POSITION))
                    {
                        // The task gets the pallet position as its location, and the position is
                        // cleared on the loaded LPN entity.
                        f.TO_LOC = model.PALLET_POSITION;
                        model.PALLET_POSITION = null;
                    }
                }
            });
        }

        private void CancelSaveTrans(putaway_task_detail task)
        {
            // Two ids: the first goes to the subtract transaction and the second to the add
            // transaction built from it.
            var transIds = FetchInvTranId(2);
            var subInvTrans = _invTransRecord.GeneratePutawaySubInvTrans(task, _unity);
            var addInvTrans = _invTransRecord.GeneratePutawayAddInvTrans(task, subInvTrans, _unity);
            subInvTrans.TRANS_ID = transIds[0];
            addInvTrans.TRANS_ID = transIds[1];
            _invTransRecord.InsertPutawayInvTrans(_unity, _unitofWork, subInvTrans, addInvTrans, _unitofWorkWrap);
        }

        private void CheckPtQc(putaway_task_detail item)
        {
            // QC details are deleted only when the receipt uses putaway QC and this task generated
            // a QC record.
            if (OrderProcess.IS_RECEIPT_PTQC == "Y" && item.IS_GENERATE_QC == "Y")
            {
                qcProcess.Init(item.RECEIPT_ID);
                ((IPutawayQcProcessProvider)qcProcess).SetProcessData(item);
                qcProcess.DeleteDetails();
            }
        }

        private void CheckInventory(putaway_task_detail item)
        {
            var wmsLotLocLpnCase = _nowInvDatas.FirstOrDefault(f => f.LOT == item.TO_LOT && f.LOC == item.TO_LOC && f.LPN_ID == item.TO_LPN_ID && f.CASE_ID == item.TO_CASE_ID);
            if (wmsLotLocLpnCase != null)
            {
                // The value GetDecReduce computes from INV_QTY and the allocated, hold, picked,
                // putaway and takeup quantities must cover the task's quantity; a missing row
                // throws the same error.
                var invQty = CommonMethod.GetDecReduce(wmsLotLocLpnCase.INV_QTY, wmsLotLocLpnCase.ALLOCATED_QTY, wmsLotLocLpnCase.HOLD_QTY, wmsLotLocLpnCase.PICKED_QTY, wmsLotLocLpnCase.PUTAWAY_QTY, wmsLotLocLpnCase.TAKEUP_QTY);
                if (invQty < item.PUTAWAY_QTY)
                {
                    throw new BusinessException(C.R("Processor_000095"));
                }
            }
            else
            {
                throw new BusinessException(C.R("Processor_000095"));
            }
        }

        private void ChangePutawayLoc()
        {
            //不是人工指定库位，没有填入需要实际上架库位
            if (string.IsNullOrEmpty(actualLoc) || !Data.Any(n => n.TO_LOC != actualLoc))
            {
                return;
            }

            foreach (var task in Data)
            {
                //上一次的库位
                var orgToLoc = task.TO_LOC;

                task.TO_LOC = actualLoc;
                task.TO_LPN_LOC = actualLoc;

                UpdateChangeLocInventory(orgToLoc, task);
            }
        }

        /// <summary>
        /// 忽略上架明细
        /// </summary>
        public void IgnorePutawayDetail(bool ignorePutawayDetail = true)
        {
            this.ignorePutawayDetail = ignorePutawayDetail;
        }

        /// <summary>
        /// Moves the task's inventory effect from orgToLoc to the new TO_LOC. Example: quantity 10
        /// gives -10 at the old location and +10 at the new one.
        /// </summary>
        private void UpdateChangeLocInventory(string orgToLoc, putaway_task_detail task)
        {
            var targetLoc = task.TO_LOC;

            #region 53fa6c完成上架修改实际的需要上架库位后不能使用原库位回退

            // When both locations map to the same virtual location for the LPN, only the physical
            // location is updated and no inventory is posted.
            if (locationManager.IsSameVirtualLoc(task.LPN_ID, orgToLoc, targetLoc))
            {
                locationManager.UpdateLpnPhysicsLoc(task.LPN_ID, targetLoc);
                return;
            }

            #endregion

            // ExecuteSpInventory reads TO_LOC from the task, so it is set back to the old value
            // for the reversal and restored before the forward call.
            task.TO_LOC = orgToLoc;

            //反向操作，先回退原目标库位
            _invTransRecord.ExecuteSpInventory(_unitofWork, task, "putaway_task_detail"
                , "N"
                , InvOperationType.PutawayTask
                , (-1 * CommonMethod.GetDecValue(task.PUTAWAY_QTY))
                , null, true, IsEnableUnitOfWorkWrap ? _unitofWorkWrap.ExecuteSql : null, null, default(InventoryExecuteType), null, locationManager, null, null);

            task.TO_LOC = targetLoc;
            //正向操作，取新的目标库位
            _invTransRecord.ExecuteSpInventory(_unitofWork, task, "putaway_task_detail"
                , "Y"
                , InvOperationType.PutawayTask
                , CommonMethod.GetDecValue(task.PUTAWAY_QTY)  //取确认量
                , null, true, IsEnableUnitOfWorkWrap ? _unitofWorkWrap.ExecuteSql : null, null, default(InventoryExecuteType), null, locationManager, null, null
            );
        }

        private void InsertTrans(putaway_task_detail task, inv_lot invLot)
        {
            // The unit-of-work wrapper is passed only when it is enabled; otherwise null is
            // passed.
            _invTransRecord.InsertPutawayInvTrans(_unity, (IsEnableUnitOfWorkWrap ? _unitofWorkWrap : null), task, 0, FetchInvTranId(2), invLot);
        }

        /// <summary>
        /// 更新库存
        /// </summary>
        private void UpdateInventory(putaway_task_detail task)
        {
            // IsForward true posts -PUTAWAY_QTY with transaction creation "Y"; false posts
            // +PUTAWAY_QTY with "N". Example: 5 with IsForward false posts +5.
            var isCreateInvTrans = (IsForward ? "Y" : "N");
            var oppValue = (IsForward ? -1 : 1);

            _invTransRecord.ExecuteSpInventory(_unitofWork, task, "putaway_task_detail"
                , isCreateInvTrans, InvOperationType.Putaway
                , CommonMethod.GetDecValue(oppValue * task.PUTAWAY_QTY)
                , null, true, IsEnableUnitOfWorkWrap ? _unitofWorkWrap.ExecuteSql : null, null, default(InventoryExecuteType), null, locationManager, null, null);
        }

        private void UpdatePutawayDetail()
        {
            if (!ignorePutawayDetail)
            {
                UpdatePutawayDetailStatus();
            }
        }

        private void CheckTaskPTStatus(putaway_task_detail task)
        {
            // When IsForward is false, tasks must not be Complete yet; when it is true, they must
            // already be Complete.
            if (!IsForward)
            {
                if (task.PT_STATUS_SC.Equals(ProcessStatus.Complete))
                {
                    throw new BusinessException(string.Format(C.R("{0}[{1}]{2}[{3}]上架任务已确认"), C.R("RECEIPT_ID"), Order.RECEIPT_ID, C.R("PT_LINE_ID"), task.PT_LINE_ID));
                }
            }
            else
            {
                if (!task.PT_STATUS_SC.Equals(ProcessStatus.Complete))
                {
                    throw new BusinessException(string.Format(C.R("{0}[{1}]{2}[{3}]上架任务未确认"), C.R("RECEIPT_ID"), Order.RECEIPT_ID, C.R("PT_LINE_ID"), task.PT_LINE_ID));
                }
            }
        }

        private void CheckHasProcessData()
        {
            if (Data == null || Data.Count == 0)
            {
                throw new BusinessException(C.R("确认的上架任务为空"));
            }
        }
        /// <summary>
        /// Recomputes each detail's status. Complete is set only when IsForward is false,
        /// RECEIVED_QTY equals PUTAWAY_QTY, and that equals this batch's quantity plus earlier
        /// completed tasks for the line. Otherwise a positive PUTAWAY_QTY gives Processing, and
        /// anything else gives New.
        /// </summary>
        public void UpdatePutawayDetailStatus(List<putaway_detail> putawayDetails, List<putaway_task_detail> data, List<decimal> ptLineIds)
        {
            #region  本次明细主键

            var guids = data.Select(n => n.GUID).ToList();

            #endregion

            #region  本次明细累加量

            var curTaskPutawayQty = data.GroupBy(n => n.PT_LINE_ID).Select(n => new fl<decimal, decimal?>(n.Key, n.Sum(m => m.PUTAWAY_QTY))).ToList();

            #endregion

            #region  历史明细累加量

            // Earlier Complete tasks of the same receipt and lines, excluding this batch by GUID,
            // so no quantity is counted twice; grouping happens in memory after ToList.
            var histTaskPutawayQty = _repo.GetQueryableByQuery<putaway_task_detail>(n => n.RECEIPT_ID == Order.RECEIPT_ID && ptLineIds.Contains(n.PT_LINE_ID) && n.PT_STATUS_SC == ProcessStatus.Complete && !guids.Contains(n.GUID), false)
                .ToList().GroupBy(n => n.PT_LINE_ID).Select(n => new fl<decimal, decimal?>(n.Key, n.Sum(m => m.PUTAWAY_QTY))).ToList();

            #endregion

            #region  赋值操作

            foreach (var item in putawayDetails)
            {
                if (item.RECEIVED_QTY == item.PUTAWAY_QTY)
                {
                    // Example: received 10, detail putaway 10, batch 6 plus earlier 4 equals 10,
                    // so the line is Complete; batch 6 alone would fall through to Processing.
                    var totalCurPutawayQty = (curTaskPutawayQty.FirstOrDefault(n => n.PT_LINE_ID == item.LINE_ID)?.PUTAWAY_QTY ?? 0) + (histTaskPutawayQty.FirstOrDefault(n => n.PT_LINE_ID == item.LINE_ID)?.PUTAWAY_QTY ?? 0);
                    if (item.PUTAWAY_QTY == totalCurPutawayQty)
                    {
                        //如果本单收货量等于上架量并且IsForward=false 
                        if (!IsForward)
                        {
                            // 这里需要标记为收货完成，避免回滚多次
                            item.PT_STATUS_SC = ProcessStatus.Complete;
                            continue;
                        }
                    }
                }

                if (item.PUTAWAY_QTY > 0)
                {
                    item.PT_STATUS_SC = ProcessStatus.Processing;
                    continue;
                }

                item.PT_STATUS_SC = ProcessStatus.New;
            }

            #endregion
        }

        private void UpdatePutawayDetailStatus()
        {
            UpdatePutawayDetailStatus(PutawayDetails, Data, PTLineIds);
        }

        protected override void UpdateReceiptInfo()
        {
            // Data quantities have already been reduced by any split, so this sums only the
            // confirmed part.
            UpdateReceiptInfo(Data.Sum(n => n.PUTAWAY_QTY).GetValueOrDefault());
        }
    }
}
