using AutoMapper;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.Framework;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extend;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Log.BasicIndexs;
using Quantum.FrameWorkCore.OQL;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.Cache.ApiCache;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.UserSession;
using SCM.Contract.ConvertValue;
using SCM.Contract.Log;
using SCM.Contract.Mobile;
using SCM.Contract.Mobile.MobileResponseModels;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.MessageDTO;
using SCM.Contract.WMS7.IService.Message;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Excel;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.SpExecute;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Mobile;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.SQLServices;
using SCM.WMS7.SQLServices.Common;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor
{
    /// <summary>
    /// 人工上架类的上架处理器，用于在让订单方法做上架处理
    /// 注：1流程状态模块不用管，（暂时OK明细的自动上架）
    /// 2可独立调用，可与入库单模块调用
    /// </summary>
    public class PutawayProcessor : InboundProcessor
    {
        private string _receiptId;
        private List<decimal> _ptLineIds;
        private List<putaway_detail> _details;
        private string _operationDeviceTypMValue;
        protected CrudRepositoryBase _repo = null!;
        private List<SyncResult> _everyoneRet;
        private bool _dealByEveryone;
        private bool _hasSucceed;
        private DTO_LOGIN_USER_INFO _loginUser;
        private decimal _putawayQty;
        private List<putaway_task_detail> _putawayTaskDetailList;
        private putaway_task_detail? _insertPutawayTaskDetail;
        private InvTransRecord _invTransRecord = null!;
        private WHConfigQueryDTO _wh = null!;
        private InboundCommonMethod _inboundCommonMethod = null!;
        private InboundFunction _inboundFunction = null!;
        private CacheOwnerInfo cacheOwnerInfo = null!;
        private bool AutoPutawayCreateTask;
        private ILocationManager locationManager;
        private CacheReceiptRelatedData receiptRelatedData;

        public PutawayProcessor(IWmsWorkContext unity) : base(unity)
        {
            _repo = unity.Resolve<CrudRepositoryBase>();
            _invTransRecord = unity.Resolve<InvTransRecord>();
            _wh = unity.GetWh();
            _inboundCommonMethod = unity.Resolve<InboundCommonMethod>();
            _inboundFunction = unity.Resolve<InboundFunction>();
            cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
            locationManager = unity.Resolve<ILocationManager>();
        }
        private DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                if (_loginUser == null)
                {
                    _loginUser = UserContext.GetLoginUser();
                }

                return _loginUser;
            }
        }

        #region 基础设置

        protected override int Step
        {
            get { return ReceiptStep.Putaway; }
        }

        protected override string Description
        {
            get { return C.R("Processor_Customized_Jalvovik_000009"); }
        }

        public List<putaway_detail> Details
        {
            get
            {
                if (_details == null || !_details.Any())
                {
                    if (Order != null)
                    {
                        if (_ptLineIds == null)
                        {
                            _details = _repo.GetByQuery<putaway_detail>(n => n.RECEIPT_ID == Order.RECEIPT_ID);
                            if (!_details.Any() && newUnitofWork != null)
                            {
                                _details = newUnitofWork.GetByQuery<putaway_detail>(n =>
                                    n.RECEIPT_ID == Order.RECEIPT_ID, null);
                            }
                        }
                        else
                        {
                            _details = _repo.GetByQuery<putaway_detail>(n =>
                                n.RECEIPT_ID == Order.RECEIPT_ID &&
                                _ptLineIds.Contains(n.LINE_ID));
                            if (!_details.Any() && newUnitofWork != null)
                            {
                                _details = newUnitofWork.GetByQuery<putaway_detail>(n =>
                                    n.RECEIPT_ID == Order.RECEIPT_ID &&
                                    _ptLineIds.Contains(n.LINE_ID), null);
                            }
                        }
                    }
                }

                return _details;
            }
        }

        public List<putaway_task_detail> PutawayTaskDetailList
        {
            get
            {
                if (_putawayTaskDetailList == null && Order != null)
                {
                    _putawayTaskDetailList = _repo.GetByQuery<putaway_task_detail>(n =>
                        n.RECEIPT_ID == Order.RECEIPT_ID) ?? new List<putaway_task_detail>();
                    if (!_putawayTaskDetailList.Any() && newUnitofWork != null)
                    {
                        _putawayTaskDetailList = newUnitofWork.GetByQuery<putaway_task_detail>(n =>
                            n.RECEIPT_ID == Order.RECEIPT_ID, null) ?? new List<putaway_task_detail>();
                    }
                }

                return _putawayTaskDetailList;
            }
        }

        public List<SyncResult> EveryoneRet
        {
            get
            {
                if (_everyoneRet == null)
                {
                    _everyoneRet = new List<SyncResult>();
                }

                return _everyoneRet;
            }
            private set { _everyoneRet = value; }
        }

        public void SetRelatedData(CacheReceiptRelatedData relatedData)
        {
            this.receiptRelatedData = relatedData;
        }

        public string OperationDeviceTypMValue
        {
            get
            {
                if (_operationDeviceTypMValue == null)
                {
                    CacheManager.GetCache();
                    var operationDeviceTypM = Quantum.FrameWorkCore.Cache.SessionEx.NewInstanceEachCall.GetSession<string>("OPERATION_DEVICE_TYPE");
                    _operationDeviceTypMValue = operationDeviceTypM;
                    if (String.IsNullOrEmpty(_operationDeviceTypMValue))
                    {
                        _operationDeviceTypMValue = "PC";
                    }
                }

                return _operationDeviceTypMValue;
            }
        }

        #endregion

        /// <summary>
        /// 设置处理数据。
        /// 数据，数据行Id，是否解禁。
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="dealByEveryone"></param>
        public void SetProcessData(string receiptId, bool dealByEveryone = false)
        {
            // Reload the receipt only when the id changes, so repeated calls for the same receipt
            // keep the already loaded order object and its tracked changes.
            if (_receiptId != receiptId)
            {
                _order = null;
                _receiptId = receiptId;
                _order = _repo.GetByID<receipt>(_receiptId);
            }

            // Reset runs on every call, even for the same receipt, so cached details, task lists
            // and per-task results from an earlier run never leak into the next one.
            Reset();
            _dealByEveryone = dealByEveryone;
        }

        public void SetProcessData(CacheReceiptRelatedData relatedData, bool dealByEveryone = false)
        {
            // The related-data cache is handed to the base class only when the receipt changes;
            // calling again with another cache object for the same receipt keeps the earlier one.
            if (_receiptId != relatedData.OrderId)
            {
                this._receiptId = relatedData.OrderId;
                //如果等于null 则 Order  直接调用是会报错
                this._order = relatedData.GetOrder();
                base.SetRelatedData(relatedData);
            }

            Reset();
            _dealByEveryone = dealByEveryone;
        }


        public override void SetIsAutoCommit(bool isAutoCommit)
        {
            _isAutoCommit = isAutoCommit;
            base.SetIsAutoCommit(isAutoCommit);
        }

        public void NotSyncUpdateOrder()
        {
            this.SyncUpdateOrder = false;
        }

        public void SetAutoPutawayCreateTask()
        {
            this.AutoPutawayCreateTask = true;
        }
        
        protected override void Reset()
        {
            base.Reset();
            IsForward = false;
            _hasSucceed = false;
            _everyoneRet = null;
            _details = null;
            _putawayTaskDetailList = null;
        }

        /// <summary>
        /// Reverses confirmed putaway tasks back to Processing. Every task must be Complete, and
        /// the destination stock must still be available to cover its quantity. With dealByEveryone
        /// each task commits on its own and its result is recorded in EveryoneRet; otherwise the
        /// first failure rethrows and nothing is committed to the unit of work.
        /// </summary>
        public void CancelConfirm(List<putaway_task_detail> tasks, Action
            <putaway_task_detail> preDataAction, Action preCancelAction = null)
        {
            // IsForward true marks this as a reverse step; UpdateDetail, UpdateOrder and the
            // receipt status check all branch on it.
            IsForward = true;
            _putawayQty = 0;
            CheckExist();
            CheckReceiptStatus();

            // The location manager is bound to the receipt owner before any stock is touched, so
            // every later inventory call in this method works against that owner's locations.
            locationManager.Initialize(Order.OWNER_ID);

            if (tasks.Count > 0)
            {
                var dealWrap = _unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
                // Collects the putaway lines that were actually reversed; UpdateOrder and the
                // detail refresh use it, and in per-task mode only tasks that succeeded are added.
                _ptLineIds = new List<decimal>();
                var locids = tasks.Select(s => s.TO_LOC).Distinct().ToList();
                //获取货位
                var locs = _repo.GetByQuery<location>(q => locids.Contains(q.LOC));

                // Tasks sharing lot, location, LPN and case draw on the same stock, so available
                // quantity is read once per group and consumed task by task.
                var groupData = tasks.GroupBy(n => new { n.TO_LOT, n.TO_LOC, n.TO_LPN_ID, n.TO_CASE_ID, });
                // When this switch is on, a reversed task takes its LPN's pallet position back as
                // the target location and the position on the LPN is cleared.
                var isSaveTO_LOC = CacheSysSetting.IsSettingSwitchOn(this._unity, "SYS-10189");
                IDbContextTransaction tran = null;
                foreach (var group in groupData)
                {
                    var key = group.Key;
                    var lpnid = key.TO_LPN_ID;
                    var lcm = locs.FirstOrDefault(f => f.LOC == key.TO_LOC);
                    // Locations flagged IS_LOSE_ID hold stock without LPN identity, so inventory
                    // there is looked up under the LPN id "N/A" instead of the task's LPN.
                    if (lcm != null && lcm.IS_LOSE_ID == "Y")
                    {
                        lpnid = "N/A";
                    }

                    // Only rows with positive available quantity are summed; a group with no such
                    // rows yields 0, which fails CheckInventory for any task with a positive
                    // quantity.
                    var availableQtys = _repo.GetQueryableByQuery<vinventory>(n =>
                           n.LOT == key.TO_LOT
                           && n.LOC == key.TO_LOC
                           && n.LPN_ID == lpnid
                           && n.CASE_ID == key.TO_CASE_ID
                           && n.AVAILABLE_QTY > 0)
                       .Sum(n => n.AVAILABLE_QTY) ?? 0;
                    foreach (var task in group)
                    {
                        // In per-task mode each task has its own database transaction, so a failing
                        // task rolls back alone and the tasks before it stay committed; batch mode
                        // shares one transaction for all tasks.
                        if (_dealByEveryone || tran == null)
                        {
                            tran = _unitofWork.DataContext.Database.BeginTransaction();
                        }
                        try
                        {
                            //正式开始业务操作
                            if (task.IS_EDI_SYNC_FLG == DIC_YORN.YES)
                            {
                                throw new BusinessException(C.R("Putaway_CancelConfirm_Check1"));
                            }

                            // The preDataAction callback is invoked only when preCancelAction is
                            // also supplied; passing preDataAction alone has no effect.
                            if (preCancelAction != null)
                            {
                                preDataAction(task);
                                preCancelAction();
                            }

                            CheckPTStatus(task, PutawayStatus.Complete);
                            // The check runs against the running remainder for the group. Example:
                            // 10 available and two tasks of 6 each; the first passes and leaves 4,
                            // so the second fails.
                            CheckInventory(task, availableQtys);
                            availableQtys -= task.PUTAWAY_QTY ?? 0;

                            task.PT_STATUS_SC = PutawayStatus.Processing;
                            task.CONFIRM_BY = null;
                            task.CONFIRM_DATE = null;
                            task.UPDATED_BY = LoginUser.UserID;
                            task.UPDATED_DATE = DateTime.Now;
                            if (task.IS_EDI_SYNC_FLG == DIC_YORN.TEMP)
                                task.IS_EDI_SYNC_FLG = DIC_YORN.NO;
                            // The status update must touch exactly one row by GUID; 0 rows, or
                            // more than 1, aborts this task.
                            if (_executeSql.ConfirmPutAwayUpdatePutAwayDetail(task.PT_STATUS_SC, task.UPDATED_DATE.Value,
                                    task.UPDATED_BY, task.GUID, this.OperationDeviceTypMValue) != 1)
                            {
                                throw new BusinessException(C.R("Processor_000086"));
                            }

                            Save(task);

                            if (isSaveTO_LOC)
                            {
                                var lphTO_LOC = _repo.GetByID<lpn>(task.LPN_ID);
                                if (!string.IsNullOrWhiteSpace(lphTO_LOC?.PALLET_POSITION))
                                {
                                    task.TO_LOC = lphTO_LOC.PALLET_POSITION;
                                    lphTO_LOC.PALLET_POSITION = null;
                                }
                            }

                            // In per-task mode the wrapped and main units of work commit right
                            // away, so a later failing task cannot undo this one; their state is
                            // reset in the catch block instead.
                            if (_dealByEveryone)
                            {
                                dealWrap.OnlyCommitToUnitOfWork();
                                _unitofWork.Commit();
                                _hasSucceed = true;
                                if (!_ptLineIds.Contains(task.PT_LINE_ID))
                                {
                                    _ptLineIds.Add(task.PT_LINE_ID);
                                }

                                // Only quantities of tasks that succeeded are summed; UpdateOrder
                                // subtracts this from the receipt total.
                                _putawayQty += task.PUTAWAY_QTY ?? 0;
                                // 申明 Ret.IS_OK-标记结果，Ret.DATA_ID:单号，Ret.DATA_LINE_ID：行号
                                this.EveryoneRet.Add(new SyncResult
                                {
                                    IS_OK = DIC_YORN.YES,
                                    DATA_ID = this.Order.RECEIPT_ID,
                                    DATA_LINE_ID = task.PT_LINE_ID.ToString()
                                });
                                tran.Commit();
                            }
                        }
                        catch (Exception e)
                        {
                            tran.Rollback();
                            if (_dealByEveryone)
                            {
                                dealWrap.Reset();
                                _unitofWork.Reset();
                                // 申明 Ret.IS_OK-标记结果，Ret.DATA_ID:单号，Ret.DATA_LINE_ID：明细行号，ret.ERROR_MSG：错误描述
                                this.EveryoneRet.Add(new SyncResult
                                {
                                    IS_OK = DIC_YORN.NO,
                                    DATA_ID = this.Order.RECEIPT_ID,
                                    DATA_LINE_ID = task.PT_LINE_ID.ToString(),
                                    ERROR_MSG = e.Message
                                });
                            }
                            else
                            {
                                // Outside per-task mode the first error ends the whole call. Tasks
                                // already handled have had their transactions rolled back, and the
                                // final summary step never runs.
                                tran.Dispose();
                                throw e;
                            }

                        }
                        finally
                        {
                            if (_dealByEveryone)
                            {
                                tran?.Dispose(); 
                            }
                        }
                    }
                }

                // Second phase: lines, receipt totals and the process step are written after all
                // tasks are handled, in their own transaction in per-task mode and in the shared
                // batch transaction otherwise.
                tran = _dealByEveryone ? _unitofWork.DataContext.Database.BeginTransaction() : tran;
                try
                {
                    // Batch mode commits everything only here, after every task has passed, and
                    // then takes all lines and the full quantity as reversed.
                    if (!_dealByEveryone)
                    {
                        dealWrap.OnlyCommitToUnitOfWork();
                        _unitofWork.Commit();
                        _hasSucceed = true;

                        _ptLineIds = tasks.Select(n => n.PT_LINE_ID).ToList();
                        _putawayQty = tasks.Sum(n => n.PUTAWAY_QTY ?? 0);
                    }

                    // _hasSucceed stays false when every task failed in per-task mode, so line and
                    // receipt status are left unchanged.
                    if (_hasSucceed)
                    {
                        UpdateDetail(tasks);
                        _unitofWork.Commit();

                        UpdateOrder();
                        _unitofWork.Commit();
                    }
                    tran.Commit();
                }
                catch (Exception)
                {
                    dealWrap.Reset();
                    tran.Rollback();
                    throw;
                }
                finally
                {
                    tran?.Dispose(); 
                }
            }
        }

        /// <summary>
        /// Saves a reversed putaway task (CancelConfirm): its stock is taken back from the target
        /// (UpdateInventory, a negative Putaway posting) and the task row is written.
        /// </summary>
        private void Save(putaway_task_detail task)
        {
            UpdateInventory(_invTransRecord, task);
            CommonMethod.AutoFillModelData(task, _unity, true, false);
            _repo.Update(task);
        }

        private void UpdateInventory(InvTransRecord invTransRecord, putaway_task_detail task)
        {
            invTransRecord.ExecuteSpInventory(_unitofWork,
                task,
                "putaway_task_detail",
                DIC_YORN.YES,
                InvOperationType.Putaway,
                CommonMethod.GetDecReduce(0, task.PUTAWAY_QTY),
                null,
                true,
                null,
                null,
                default,
                null,
                locationManager);
        }

        public void UpdateDetail(List<putaway_task_detail> tasks)
        {
            // Only reverse runs change line status; forward calls and empty task lists do nothing
            // here.
            if (tasks != null && tasks.Count > 0 && IsForward)
            {
                // Every line loaded into Details is set to Processing, not just the lines the
                // tasks belong to; in CancelConfirm Details is limited by _ptLineIds when that
                // list is set.
                Details.ForEach(d =>
                {
                    d.PT_STATUS_SC = PutawayStatus.Processing;
                    CommonMethod.AutoFillModelData(d, _unity, true, false);
                });
            }
        }

        public void UpdateOrder()
        {
            if (IsForward)
            {
                Order.PT_STATUS_SC = PutawayStatus.Processing;
                // Example: receipt total 100, reversed 30, the new total is 70. The order status
                // goes back to Processing whatever the remaining total is.
                Order.TOTAL_PUTAWAY_QTY = Order.TOTAL_PUTAWAY_QTY - _putawayQty;
            }

            _incommonmethod.SetRelatedData(receiptRelatedData);
            // The process step is updated for every call, forward or reverse, with the current
            // direction.
            _incommonmethod.UpdateReceiptProcess(Order, Step, _unity, IsForward);
            CommonMethod.AutoFillModelData(Order, _unity, true, false);
        }

        protected void CheckExist()
        {
            if (Order == null)
            {
                throw new BusinessException(C.R("AssetsManager_000018"));
            }
        }

        private bool IsProcessIgnoreStatus;
        public void SetIsProcessIgnoreStatus(bool status)
        {
            IsProcessIgnoreStatus = status;
        }

        private void CheckReceiptStatus()
        {
            if (Order.RECEIPT_STATUS_SC == CommonStatus.Cancelled)
            {
                throw new BusinessException(C.R("Processor_000087"));
            }

            // When ignore-status is set, only the Cancelled check applies and the flow-step check
            // is skipped.
            if (!IsProcessIgnoreStatus)
            {
                try
                {
                    _inboundfunction.CheckReceiptStatus(_unity, Order.RECEIPT_ID,
                        Step, IsForward, AllProcess);
                }
                catch (Exception e)
                {
                    // Any error from the flow-step check is rethrown as a BusinessException
                    // carrying only the message text.
                    throw new BusinessException(e.Message);
                }
            }
        }

        private void CheckPTStatus(putaway_task_detail task, int status)
        {
            if (task.PT_STATUS_SC != status)
            {
                var pcodes = new SysCodeSetting(SysCodeSetting.PUTAWAY_STATUS);
                throw new BusinessException(string.Format(C.R("Processor_000088"), C.R("上架")));
            }
        }

        private void CheckInventory(putaway_task_detail task, decimal availableQtys)
        {
            // A null PUTAWAY_QTY compares false here, so such a task passes the stock check.
            if (task.PUTAWAY_QTY > availableQtys)
            {
                throw new BusinessException(C.R("Processor_000089"));
            }
        }

        /// <summary>
        /// Removes Processing putaway tasks. Each task lowers its line's putaway quantity, reverses
        /// the allocated stock and is deleted. Tasks not in the receipt's known task list are
        /// skipped without error. An empty list returns before any check.
        /// </summary>
        public void CancelPutaway(List<putaway_task_detail> taskDetailList)
        {
            if (!taskDetailList.Any())
            {
                return;
            }

            IsForward = true;
            CheckExist();
            CheckReceiptStatus();

            locationManager.Initialize(Order.OWNER_ID);

            foreach (var taskItem in taskDetailList)
            {
                // Matching is by GUID against tasks loaded for this receipt (or injected by
                // SetCancelPutawayTaskData), so tasks of other receipts are ignored.
                if (PutawayTaskDetailList.Any(p => p.GUID == taskItem.GUID))
                {
                    CheckPTStatus(taskItem, PutawayStatus.Processing);
                    // First() throws when the task's line is not in Details; every task is
                    // expected to have its putaway line.
                    var detailItem = Details.First(p => p.RECEIPT_ID == taskItem.RECEIPT_ID &&
                                                        p.LINE_ID == taskItem.PT_LINE_ID);
                    detailItem.PUTAWAY_QTY = detailItem.PUTAWAY_QTY - taskItem.PUTAWAY_QTY;
                    //层级号解绑
                    detailItem.TRANSACTION_ID = "";
                    //检查上架状态
                    if (detailItem.PUTAWAY_QTY > 0)
                    {
                        detailItem.PT_STATUS_SC = ProcessStatus.Processing;
                    }
                    else
                    {
                        detailItem.PT_STATUS_SC = ProcessStatus.New;
                    }
                    _repo.Update(detailItem);

                    // Stock is reversed with the negated task quantity under the PutawayTask
                    // operation, the opposite of the positive call in ManualPutaway.
                    _invTransRecord.ExecuteSpInventory(
                        _unitofWork,
                        taskItem,
                        "putaway_task_detail",
                        DIC_YORN.NO,
                        InvOperationType.PutawayTask,
                        -1 * CommonMethod.GetDecValue(taskItem.PUTAWAY_QTY),
                        null,
                        true,
                        newUnitofWork?.ExecuteSql,
                        null,
                        default,
                        null,
                        locationManager);

                    // The task leaves the cached list before the receipt totals are recomputed
                    // from that list in UpdateReceiptPTStatus.
                    PutawayTaskDetailList.Remove(taskItem);
                    _repo.Delete(taskItem);
                }
            }
            UpdateReceiptPTStatus();
            UpdateReceipt();
            // Without auto-commit, the caller owns the commit and these changes stay pending in
            // the unit of work.
            if (_isAutoCommit)
            {
                _unitofWork.Commit();
            }
        }

        /// <summary>
        /// Lets the caller supply the task list that CancelPutaway and NewCancelPutaway match
        /// against, instead of loading it by receipt id.
        /// </summary>
        public void SetCancelPutawayTaskData(List<putaway_task_detail> data)
        {
            _putawayTaskDetailList = data;
        }

        private void CheckPTStatus(putaway_detail task, int status)
        {
            if (task.PT_STATUS_SC != status)
            {
                var pcodes = new SysCodeSetting(SysCodeSetting.PUTAWAY_STATUS);
                throw new BusinessException(
                    string.Format(C.R("Processor_000088"), pcodes.GetDetailName(status.ToString())));
            }
        }

        /// <summary>
        /// Cancels every Processing task of one putaway line. Stock is reversed for each task
        /// before the tasks are deleted, and the line quantity and status are recomputed. Order
        /// must already be set.
        /// </summary>
        public void NewCancelPutaway(putaway_detail detail)
        {
            CheckPTStatus(detail, PutawayStatus.Processing);

            locationManager.Initialize(Order.OWNER_ID);

            // ToList takes a snapshot, so removing the tasks below does not change what this loop
            // walks over.
            var removeRange = PutawayTaskDetailList.Where(w => w.PT_LINE_ID == detail.LINE_ID).ToList();
            foreach (var taskItem in removeRange)
            {
                CheckPTStatus(taskItem, PutawayStatus.Processing);


                _invTransRecord.ExecuteSpInventory(
                    _unitofWork,
                    taskItem,
                    "putaway_task_detail",
                    DIC_YORN.NO,
                    InvOperationType.PutawayTask,
                    -1 * CommonMethod.GetDecValue(taskItem.PUTAWAY_QTY),
                    null,
                    true,
                    newUnitofWork?.ExecuteSql,
                    null,
                    default,
                    null,
                    locationManager);
            }

            // Deletion goes to the separate unit of work when one is set, so it commits along with
            // that unit rather than the main context.
            if (newUnitofWork != null)
            {
                newUnitofWork.Delete(removeRange);
            }
            else
            {
                _unitofWork.DataContext.putaway_task_detail.RemoveRange(removeRange);
            }
            UpdateDetail(detail, removeRange);
        }

        private void UpdateDetail(putaway_detail detail, List<putaway_task_detail> tasks)
        {
            // Worked example: received 10, putaway 10, cancelled tasks total 4; putaway becomes 6
            // and the line is Processing. Cancelling all 10 gives 0 and the line is New.
            detail.PUTAWAY_QTY = detail.PUTAWAY_QTY - tasks.Sum(s => s.PUTAWAY_QTY);
            if (detail.PUTAWAY_QTY > 0)
            {
                if (detail.RECEIVED_QTY > detail.PUTAWAY_QTY)
                {
                    detail.PT_STATUS_SC = PutawayStatus.Processing;
                    return;
                }
            }

            // Reached with putaway 0 or at least the received quantity; a line whose putaway still
            // covers the full receipt stays Complete.
            if (detail.PUTAWAY_QTY >= detail.RECEIVED_QTY)
            {
                detail.PT_STATUS_SC = PutawayStatus.Complete;
                return;
            }

            detail.PT_STATUS_SC = PutawayStatus.New;
        }

        public void UpdateReceptPTProcessing()
        {
            _order.PT_STATUS_SC = PutawayStatus.Processing;
        }

        public void UpdateReceiptProcess()
        {
            LogEx.LogInfo("UpdateReceiptProcess.CurrentProcess");
            var tmpWH = CommonMethod.GetWh(_unity);

            var currentProcess = CurrentProcess;
            currentProcess.PROCESS_STATUS = _order.PT_STATUS_SC;
            // Status values 10, 20 and 30 are matched directly here. 10 clears both execution
            // dates. 20 keeps an existing start date and clears the end date. 30 keeps or sets the
            // start date and stamps the end date now. Any other status leaves the dates untouched.
            switch (currentProcess.PROCESS_STATUS)
            {
                case 10:
                    currentProcess.EXECUTE_E_DATE = null;
                    currentProcess.EXECUTE_B_DATE = null;
                    break;
                case 20:
                    currentProcess.EXECUTE_E_DATE = null;
                    currentProcess.EXECUTE_B_DATE = currentProcess.EXECUTE_B_DATE ?? DateTime.Now;
                    break;
                case 30:
                    currentProcess.EXECUTE_B_DATE = currentProcess.EXECUTE_B_DATE ?? DateTime.Now;
                    currentProcess.EXECUTE_E_DATE = DateTime.Now;
                    break;
            }

            // A JSON operation flow is updated in place for this step; any other format is rebuilt
            // from scratch.
            if (Process.RECEIPT_OPERATION_FLOW.IsJson())
            {
                Process.RECEIPT_OPERATION_FLOW =
                    CommonMethod.JsonGenerateOperationFlowStatus(
                        Process.RECEIPT_OPERATION_FLOW,
                        currentProcess.EXECUTE_RPSTEP_SC,
                        currentProcess.PROCESS_STATUS);
            }
            else
            {
                Process.RECEIPT_OPERATION_FLOW = GenerateOperationFlowStatus();
            }

            CommonMethod.AutoFillModelData(currentProcess, _unity, true, false);
            LogEx.LogInfo("UpdateReceiptProcess.GenerateOperationFlowStatus");

            CommonMethod.GetWh(_unity);
        }

        private void UpdateReceiptPTStatus()
        {
            // Line quantities are checked before totals are recomputed, so a bad line stops the
            // update before the receipt is written.
            CommonMethod.CheckQty(Details);

            // The receipt total counts only Complete tasks; Processing tasks do not add to
            // TOTAL_PUTAWAY_QTY.
            _order.TOTAL_PUTAWAY_QTY = PutawayTaskDetailList.Where(p => PutawayStatus.Complete.Equals(p.PT_STATUS_SC)).Sum(p => p.PUTAWAY_QTY);
            _order.PT_STATUS_SC = GetPtStatusSc();

            _repo.Update(_order);
        }

        /// <summary>
        /// Priority: reaching the expected total gives Complete; otherwise any Processing line
        /// gives Processing; all lines New gives New; any other mix gives Processing. Example:
        /// expected 100, total 100 gives Complete even if a line is still New.
        /// </summary>
        private int GetPtStatusSc()
        {
            var status = PutawayStatus.Processing;
            if (_order.TOTAL_PUTAWAY_QTY >= _order.TOTAL_EXPECTED_QTY)
            {
                // 全部上架
                return PutawayStatus.Complete;
            }

            if (Details.Any(p => p.PT_STATUS_SC == PutawayStatus.Processing))
            {
                // 处理中上架
                return PutawayStatus.Processing;
            }

            if (Details.All(p => p.PT_STATUS_SC == PutawayStatus.New))
            {
                // 新上架
                return PutawayStatus.New;
            }

            return status;
        }

        private void CheckPutawayDetailStatus(putaway_detail putawayDetail)
        {
            if (putawayDetail == null)
            {
                throw new BusinessException(C.R("Processor_000090"));
            }

            if (putawayDetail.PT_STATUS_SC == PutawayStatus.Closed)
            {
                throw new BusinessException(C.R("Processor_000091"));
            }
        }

        /// <summary>
        /// Creates one Processing putaway task for a line toward a chosen location, allocates stock
        /// for it and raises line and receipt status, then commits. The line is looked up with
        /// First, so an unknown lineid throws.
        /// </summary>
        public void ManualPutaway(decimal? lineid, string loc, decimal?qty,
            string priority = null,string suggestPTLoc = "")
        {
            IsForward = false;
            LogEx.LogInfo(C.R("上架数据检查"));
            CheckExist(); //根据ID检查订单是否存在
            LogEx.LogInfo(C.R("上架检测订单状态"));
            CheckReceiptStatus();

            var locationService = _unity.Resolve<ILocationService>();
            // The line is taken from Details, which loads the receipt's lines when not yet cached.
            var detail = Details.First(p => p.LINE_ID == lineid);
            LogEx.LogInfo(C.R("上架状态检查"));
            CheckPutawayDetailStatus(detail);
            LogEx.LogInfo(C.R("组织上架明细"));
            var task = BuildTask(detail, loc, qty, priority, suggestPTLoc);
            // Null fields are converted before auto-fill and insert, so the saved task does not
            // carry nulls there.
            CommonMethod.ConvertNULL(task);
            CommonMethod.AutoFillModelData(task, _unity, true);

            LogEx.LogInfo(C.R("上架获取目标货位"));
            // The target location must exist before any strategy check; otherwise the putaway
            // stops without touching stock.
            if (_repo.GetByID<location>(task.TO_LOC) == null)
            {
                throw new BusinessException(C.R("Processor_000092"));
            }

            // Location strategy rules for putaway on a purchase receipt decide whether this
            // quantity, LPN, case and SKU may go to the target location.
            locationService.LocValidateCheck(task.TO_LOC, LocStrategyOperationType.Putaway, LocStrategyBusinessType.PurchaseImport,
                new LocStrategyData
                {
                    Qty = task.PUTAWAY_QTY,
                    LpnId = task.TO_LPN_ID,
                    CaseId = task.TO_CASE_ID,
                    SkuId = task.SKU_ID,
                    OwnerId = task.OWNER_ID,
                    Loc = task.TO_LOC,
                    KeyLot = task.KEY_LOT,
                    OrderId = task.RECEIPT_ID
                });


            LogEx.LogInfo(C.R("上架数据新增"));
            _repo.Insert(task);
            // The new task joins the cached list so the receipt total computed just below already
            // sees it.
            PutawayTaskDetailList.Add(task);

            LogEx.LogInfo(C.R("上架更新库存"));
            _invTransRecord.ExecuteSpInventory(_unitofWork,
                task,
                "putaway_task_detail",
                DIC_YORN.YES,
                InvOperationType.PutawayTask,
                CommonMethod.GetDecValue(task.PUTAWAY_QTY));

            //更新上架明细表
            detail.PT_STATUS_SC = ProcessStatus.Processing;
            // Nullable addition: when either quantity is null the line's putaway quantity becomes
            // null.
            detail.PUTAWAY_QTY = detail.PUTAWAY_QTY + task.PUTAWAY_QTY;
            LogEx.LogInfo(C.R("上架更新上架状态"));
            UpdateReceiptPTStatus();
            LogEx.LogInfo(C.R("上架更新订单状态"));
            UpdateReceipt();
            // This method always commits, regardless of the auto-commit setting.
            _unitofWork.Commit();

            // Kept so the caller can read back the created task after the commit.
            _insertPutawayTaskDetail = task;
        }

        /// <summary>
        /// 返回创建的最后一条上架任务
        /// </summary>
        public putaway_task_detail? InsertPutawayTaskDetail
        {
            get
            {
                return _insertPutawayTaskDetail;
            }
        }

        /// <summary>
        /// Confirms each task through the inbound function, then recomputes line-driven receipt
        /// status and the receipt. The commit goes to the separate unit of work when one is set,
        /// otherwise to the main one. An empty list is an error, not a no-op.
        /// </summary>
        public void PutawayConfirm(List<putaway_task_detail> taskDetailList)
        {
            if (!taskDetailList.Any())
            {
                throw new BusinessException("无需要上架确认的数据");
            }
            LogEx.LogInfo(C.R("确认上架数据检查"));
            CheckExist();
            LogEx.LogInfo(C.R("确认上架循环确认"));
            // The inbound function gets the same separate unit of work, so its confirm writes land
            // in the unit committed below.
            _inboundfunction.SetNewUnitofWork(newUnitofWork);
            foreach (var task in taskDetailList)
            {
                _inboundfunction.ExecutePutawayConfirm(_unity, _unitofWork, task, _wh);
            }

            LogEx.LogInfo(C.R("确认上架更新上架状态"));
            UpdateReceiptPTStatus();
            LogEx.LogInfo(C.R("确认上架更新订单状态"));
            UpdateReceipt();

            if (newUnitofWork != null)
            {
                newUnitofWork.Commit();
            }
            else
            {
                _unitofWork.Commit();
            }
        }

        /// <summary>
        /// Same as PutawayConfirm, except the process step is updated through UpdateReceiptProcess
        /// in place of UpdateReceipt.
        /// </summary>
        public void PutawayConfirmNew(List<putaway_task_detail> taskDetailList)
        {
            if (!taskDetailList.Any())
            {
                throw new BusinessException("无需要上架确认的数据");
            }

            LogEx.LogInfo(C.R("确认上架数据检查"));
            CheckExist();
            LogEx.LogInfo(C.R("确认上架循环确认"));
            _inboundfunction.SetNewUnitofWork(newUnitofWork);
            foreach (var task in taskDetailList)
            {
                _inboundfunction.ExecutePutawayConfirm(_unity, _unitofWork, task, _wh);
            }

            UpdateReceiptPTStatus();
            UpdateReceiptProcess();
            if (newUnitofWork != null)
            {
                newUnitofWork.Commit();
            }
            else
            {
                _unitofWork.Commit();
            }
        }

        /// <summary>
        /// Deletes putaway lines that are all still New and marks their source receipt history rows
        /// as not yet generated, so lines can be generated again. Empty input returns before any
        /// check.
        /// </summary>
        public void DeletePutawayDetail(List<putaway_detail> putawayDetailList,
            UnitOfWorkWrap<scmwmsContext> unitofWorkWrap = null)
        {
            if (!putawayDetailList.Any())
            {
                return;
            }

            CheckExist();
            // The whole list is checked before anything is deleted; one non-New line rejects all
            // of them.
            CheckPutawayDetailStatus(putawayDetailList);
            foreach (var detailItem in putawayDetailList)
            {
                // The source row is found by the line's FROM_GUID in the table named by FROM_TABLE;
                // the source is expected to exist.
                if (detailItem.FROM_TABLE == "QC_DETAIL_HISTORY")
                {
                    var qcDetailHistory = _repo.Get<qc_detail_history>(p => p.GUID == detailItem.FROM_GUID, false);
                    qcDetailHistory.IS_GENERATE_PT = DIC_YORN.NO;
                    CommonMethod.AutoFillModelData(qcDetailHistory, _unity);
                    _repo.Update(qcDetailHistory);
                }
                else
                {
                    var receiptDetailHistory = _repo.Get<receipt_detail_history>(p => p.GUID == detailItem.FROM_GUID, false);
                    receiptDetailHistory.IS_GENERATE_PT = DIC_YORN.NO;
                    CommonMethod.AutoFillModelData(receiptDetailHistory, _unity);
                    _repo.Update(receiptDetailHistory);
                }
                _repo.Delete(detailItem);
            }

            _inboundCommonMethod.ReceiptOperationNew(_order.RECEIPT_ID, string.Empty, "PUTAWAY", string.Empty, "InboundInfoService_000295",
                _unity, _unitofWork, unitofWorkWrap);

            if (_isAutoCommit)
            {
                _unitofWork.Commit();
            }
        }

        private void CheckPutawayDetailStatus(List<putaway_detail> putawayDetailList)
        {
            if (putawayDetailList.Any(p => p.PT_STATUS_SC != PutawayStatus.New))
            {
                throw new BusinessException(C.R("上架明细非开放状态不能删除"));
            }
        }

        public bool IsExistNowProcess
        {
            get
            {
                // Putaway lines are generated only when the receipt process includes the putaway
                // step.
                if (this.Process != null && this.Process.IS_RECEIPT_PUTAWAY == DIC_YORN.YES)
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Builds new putaway lines from received history rows. It marks each source row as
        /// generated and continues line ids after the largest existing one.
        /// </summary>
        private List<putaway_detail> GeneratePutawayDetails(List<receipt_detail_history> datas)
        {
            // Under this owner setting only OK-property SKUs get putaway lines.
            if (this.IsOnlySaveOkSku())
            {
                datas = datas.Where(d => d.SKU_PROPERTY == SkuProperty.OK).ToList();
            }

            datas = datas.Where(d => d.IS_GENERATE_PT != DIC_YORN.YES).ToList();

            // 内部领料仅生成OK
            datas = _inboundfunction.ValidationInRdhFilter(_unity, datas);
            var lineid = 1M;
            if (this.Details != null && this.Details.Any())
            {
                // Example: existing lines 1, 2 and 5 make the new lines 6, 7, ... in input order.
                lineid = this.Details.Max(m => m.LINE_ID) + 1;
            }

            return datas.Select(rdhmodel => new putaway_detail()
            {
                WH_ID = rdhmodel.WH_ID,
                RECEIPT_ID = rdhmodel.RECEIPT_ID,
                LINE_ID = lineid++,
                RECEIPT_LINE_ID = rdhmodel.RECEIPT_LINE_ID,
                FROM_GUID = rdhmodel.GUID,
                FROM_TABLE = "RECEIPT_DETAIL_HISTORY",
                PT_STATUS_SC = ProcessStatus.New,
                OWNER_ID = rdhmodel.OWNER_ID,
                SKU_OWNER_ID = rdhmodel.SKU_OWNER_ID,
                SKU_ID = rdhmodel.SKU_ID,
                SKU_NAME = rdhmodel.SKU_NAME,
                PACK_ID = rdhmodel.PACK_ID,
                UOM_ID = rdhmodel.UOM_ID,
                EA_UOM_ID = rdhmodel.EA_UOM_ID,
                PACK_QTY = rdhmodel.PACK_QTY,
                RECEIVED_QTY = rdhmodel.RECEIVED_QTY,
                PUTAWAY_QTY = 0,
                LOT = rdhmodel.LOT,
                KEY_LOT = rdhmodel.KEY_LOT,
                LOC = rdhmodel.LOC,
                LPN_ID = rdhmodel.LPN_ID,
                CASE_ID = rdhmodel.CASE_ID,
                LOT_ATTR01 = rdhmodel.LOT_ATTR01,
                LOT_ATTR02 = rdhmodel.LOT_ATTR02,
                LOT_ATTR03 = rdhmodel.LOT_ATTR03,
                LOT_ATTR04 = rdhmodel.LOT_ATTR04,
                LOT_ATTR05 = rdhmodel.LOT_ATTR05,
                LOT_ATTR06 = rdhmodel.LOT_ATTR06,
                LOT_ATTR07 = rdhmodel.LOT_ATTR07,
                LOT_ATTR08 = rdhmodel.LOT_ATTR08,
                LOT_ATTR09 = rdhmodel.LOT_ATTR09,
                LOT_ATTR10 = rdhmodel.LOT_ATTR10,
                LOT_ATTR11 = rdhmodel.LOT_ATTR11,
                LOT_ATTR12 = rdhmodel.LOT_ATTR12,
                LOT_ATTR13 = rdhmodel.LOT_ATTR13,
                LOT_ATTR14 = rdhmodel.LOT_ATTR14,
                LOT_ATTR15 = rdhmodel.LOT_ATTR15,
                LOT_ATTR16 = rdhmodel.LOT_ATTR16,
                LOT_ATTR17 = rdhmodel.LOT_ATTR17,
                LOT_ATTR18 = rdhmodel.LOT_ATTR18,
                LOT_ATTR19 = rdhmodel.LOT_ATTR19,
                LOT_ATTR20 = rdhmodel.LOT_ATTR20,
                LOT_ATTR21 = rdhmodel.LOT_ATTR21,
                LOT_ATTR22 = rdhmodel.LOT_ATTR22,
                LOT_ATTR23 = rdhmodel.LOT_ATTR23,
                LOT_ATTR24 = rdhmodel.LOT_ATTR24,
                LOT_ATTR25 = rdhmodel.LOT_ATTR25,
                LOT_ATTR26 = rdhmodel.LOT_ATTR26,
                LOT_ATTR27 = rdhmodel.LOT_ATTR27,
                LOT_ATTR28 = rdhmodel.LOT_ATTR28,
                LOT_ATTR29 = rdhmodel.LOT_ATTR29,
                LOT_ATTR30 = rdhmodel.LOT_ATTR30,
                FACTORY_CODE = rdhmodel.FACTORY_CODE,
                STORAGE_LOCATION = rdhmodel.STORAGE_LOCATION,
                EXTERNAL_LOT = rdhmodel.EXTERNAL_LOT,
                PRODUCE_DATE = rdhmodel.PRODUCE_DATE,
                EXPIRE_DATE = rdhmodel.EXPIRE_DATE,
                SKU_PROPERTY = rdhmodel.SKU_PROPERTY,
                RECEIPT_DATE = rdhmodel.RECEIPT_DATE,
                VENDOR_ID = rdhmodel.VENDOR_ID,
                VOLUME = rdhmodel.VOLUME,
                GROSS_WGT = rdhmodel.GROSS_WGT,
                NET_WGT = rdhmodel.NET_WGT,
                UNIT_PRICE = rdhmodel.UNIT_PRICE,
                TOTAL_GROSS_WGT = rdhmodel.RECEIVED_QTY * rdhmodel.GROSS_WGT,
                TOTAL_NET_WGT = rdhmodel.RECEIVED_QTY * rdhmodel.NET_WGT,
                TOTAL_VOLUME = rdhmodel.RECEIVED_QTY * rdhmodel.VOLUME
            }.Actionm(f =>
            {
                CommonMethod.AutoFillModelData(f, _unity);
                rdhmodel.IS_GENERATE_PT = DIC_YORN.YES;
                _repo.Update(rdhmodel);
            })).ToList();
        }

        private bool IsOnlySaveOkSku()
        {
            var setting = CacheMethod.GetSetting("SYS-10008", this.Order.OWNER_ID, this._unity);
            if (setting == null || setting.VALUE != DIC_YORN.YES)
            {
                return false;
            }

            return true;
        }

        public bool IsAutoCreatePutawayDetail
        {
            // Auto creation needs both the owner switch and a process that includes putaway.
            get { return CacheSysSetting.IsSettingSwitchOn(this._unity, "SYS-10005", this.Order.OWNER_ID) && this.IsExistNowProcess; }
        }

        public List<putaway_detail> CreatePutaway(List<receipt_detail_history> datas) => CreatePutawayNew(datas);

        public List<putaway_detail> CreatePutaway(List<qc_detail_history> datas) => CreatePutawayNew(datas);

        /// <summary>
        /// Returns an empty list when the process has no putaway step. Any source row already
        /// generated rejects the whole call.
        /// </summary>
        public List<putaway_detail> CreatePutawayNew(List<receipt_detail_history> datas)
        {
            if (!this.IsExistNowProcess)
            {
                return new List<putaway_detail>();
            }

            if (datas.Any(n => n.IS_GENERATE_PT == DIC_YORN.YES))
            {
                throw new BusinessException("已生成上架明细");
            }

            IsForward = false;
            var srdh = new List<receipt_detail_history>();
            CheckExist();
            CheckReceiptStatus();

            var resultDetails = GeneratePutawayDetails(datas);

            if (resultDetails.Any())
            {
                CommonMethod.CheckQty(resultDetails);
                // With a separate unit of work the lines are only staged there for the caller to
                // commit; otherwise they are added and committed here.
                if (newUnitofWork != null)
                {
                    newUnitofWork.Insert(resultDetails);
                }
                else
                {
                    _unitofWork.DataContext.putaway_detail.AddRange(resultDetails);
                    _unitofWork.Commit();
                }
            }
            return resultDetails;
        }

        public List<putaway_detail> CreatePutawayNew(List<qc_detail_history> datas)
        {
            if (!this.IsExistNowProcess)
            {
                return new List<putaway_detail>();
            }

            if (datas.Any(n => n.IS_GENERATE_PT == DIC_YORN.YES))
            {
                throw new BusinessException("已生成上架明细");
            }

            IsForward = false;
            CheckExist();
            CheckReceiptStatus();

            var resultDetails = GeneratePutawayDetails(datas);

            if (resultDetails.Any())
            {
                CommonMethod.CheckQty(resultDetails);
                if (newUnitofWork != null)
                {
                    newUnitofWork.Insert(resultDetails);
                }
                else
                {
                    _unitofWork.DataContext.putaway_detail.AddRange(resultDetails);
                    _unitofWork.Commit();
                }
            }
            return resultDetails;
        }

        /// <summary>
        /// QC variant: only OK results become lines; receipt line, dates, weights and price come
        /// from the matching QC detail.
        /// </summary>
        private List<putaway_detail> GeneratePutawayDetails(List<qc_detail_history> datas)
        {
            datas = datas.Where(d => d.QC_RESULT_SC == SkuProperty.OK).ToList();
            datas = datas.Where(d => d.IS_GENERATE_PT != DIC_YORN.YES).ToList();

            var qcIds = datas.Select(s => s.QC_ID).Distinct().ToList();
            var qcLineIds = datas.Select(s => s.QC_LINE_ID).Distinct().ToList();
            var qcDetails = _repo.GetByQuery<qc_detail>(q => qcIds.Contains(q.QC_ID) && qcLineIds.Contains(q.LINE_ID));

            var lineid = 1M;
            if (this.Details != null && this.Details.Any())
            {
                lineid = this.Details.Max(m => m.LINE_ID) + 1;
            }
            return datas.Select(rdhmodel =>
            {
                // Every history row must have its QC detail among the rows loaded above, or First
                // throws.
                var qc = qcDetails.First(f => f.QC_ID == rdhmodel.QC_ID && f.LINE_ID == rdhmodel.QC_LINE_ID);
                return new putaway_detail()
                {
                    WH_ID = rdhmodel.WH_ID,
                    RECEIPT_ID = rdhmodel.RECEIPT_ID,
                    LINE_ID = lineid++,
                    RECEIPT_LINE_ID = qc.RECEIPT_LINE_ID,
                    FROM_GUID = rdhmodel.GUID,
                    FROM_TABLE = "QC_DETAIL_HISTORY",
                    PT_STATUS_SC = ProcessStatus.New,
                    OWNER_ID = rdhmodel.OWNER_ID,
                    SKU_OWNER_ID = rdhmodel.SKU_OWNER_ID,
                    SKU_ID = rdhmodel.SKU_ID,
                    SKU_NAME = rdhmodel.SKU_NAME,
                    PACK_ID = rdhmodel.PACK_ID,
                    UOM_ID = rdhmodel.UOM_ID,
                    EA_UOM_ID = rdhmodel.EA_UOM_ID,
                    PACK_QTY = rdhmodel.PACK_QTY,
                    RECEIVED_QTY = rdhmodel.QC_QTY,
                    PUTAWAY_QTY = 0,
                    LOT = rdhmodel.LOT,
                    KEY_LOT = rdhmodel.KEY_LOT,
                    LOC = rdhmodel.LOC,
                    LPN_ID = rdhmodel.LPN_ID,
                    CASE_ID = rdhmodel.CASE_ID,
                    LOT_ATTR01 = rdhmodel.LOT_ATTR01,
                    LOT_ATTR02 = rdhmodel.LOT_ATTR02,
                    LOT_ATTR03 = rdhmodel.LOT_ATTR03,
                    LOT_ATTR04 = rdhmodel.LOT_ATTR04,
                    LOT_ATTR05 = rdhmodel.LOT_ATTR05,
                    LOT_ATTR06 = rdhmodel.LOT_ATTR06,
                    LOT_ATTR07 = rdhmodel.LOT_ATTR07,
                    LOT_ATTR08 = rdhmodel.LOT_ATTR08,
                    LOT_ATTR09 = rdhmodel.LOT_ATTR09,
                    LOT_ATTR10 = rdhmodel.LOT_ATTR10,
                    LOT_ATTR11 = rdhmodel.LOT_ATTR11,
                    LOT_ATTR12 = rdhmodel.LOT_ATTR12,
                    LOT_ATTR13 = rdhmodel.LOT_ATTR13,
                    LOT_ATTR14 = rdhmodel.LOT_ATTR14,
                    LOT_ATTR15 = rdhmodel.LOT_ATTR15,
                    LOT_ATTR16 = rdhmodel.LOT_ATTR16,
                    LOT_ATTR17 = rdhmodel.LOT_ATTR17,
                    LOT_ATTR18 = rdhmodel.LOT_ATTR18,
                    LOT_ATTR19 = rdhmodel.LOT_ATTR19,
                    LOT_ATTR20 = rdhmodel.LOT_ATTR20,
                    LOT_ATTR21 = rdhmodel.LOT_ATTR21,
                    LOT_ATTR22 = rdhmodel.LOT_ATTR22,
                    LOT_ATTR23 = rdhmodel.LOT_ATTR23,
                    LOT_ATTR24 = rdhmodel.LOT_ATTR24,
                    LOT_ATTR25 = rdhmodel.LOT_ATTR25,
                    LOT_ATTR26 = rdhmodel.LOT_ATTR26,
                    LOT_ATTR27 = rdhmodel.LOT_ATTR27,
                    LOT_ATTR28 = rdhmodel.LOT_ATTR28,
                    LOT_ATTR29 = rdhmodel.LOT_ATTR29,
                    LOT_ATTR30 = rdhmodel.LOT_ATTR30,
                    FACTORY_CODE = rdhmodel.FACTORY_CODE,
                    STORAGE_LOCATION = rdhmodel.STORAGE_LOCATION,
                    EXTERNAL_LOT = rdhmodel.EXTERNAL_LOT,
                    PRODUCE_DATE = rdhmodel.PRODUCE_DATE,
                    EXPIRE_DATE = rdhmodel.EXPIRE_DATE,
                    SKU_PROPERTY = rdhmodel.SKU_PROPERTY,
                    RECEIPT_DATE = qc.RECEIPT_DATE,
                    VENDOR_ID = qc.VENDOR_ID,
                    VOLUME = qc.VOLUME,
                    GROSS_WGT = qc.GROSS_WGT,
                    NET_WGT = qc.NET_WGT,
                    UNIT_PRICE = qc.UNIT_PRICE,
                    TOTAL_GROSS_WGT = rdhmodel.QC_QTY * qc.GROSS_WGT,
                    TOTAL_NET_WGT = rdhmodel.QC_QTY * qc.NET_WGT,
                    TOTAL_VOLUME = rdhmodel.QC_QTY * qc.VOLUME
                }.Actionm(f =>
                {
                    CommonMethod.AutoFillModelData(f, _unity);
                    rdhmodel.IS_GENERATE_PT = DIC_YORN.YES;
                    _repo.Update(rdhmodel);
                });
            }).ToList();
        }
#if CANNOT_COMPILE // private, called nowhere (callers use the List overload); SysPar(string), GeneratePutawayTaskParseNew and GeneratePutawayTaskParseResultHandle are in the tree nowhere
        private void NewAutoGeneratePutawayTask(short optType)
        {
            ExecuteSpResult spresult;
            var sysPar = new SysPar("Y");
            var systemPar = new SystemPar();

            systemPar.OPERATION_USER = Utility.GetUserName();
            systemPar.OPERATION_TYPE = (int)OptStatus.AutoCreate;
            systemPar.OPERATION_TYPE_NAME = string.Empty;
            systemPar.OWNER_ID = _order.OWNER_ID;
            systemPar.RECEIPT_SHIPMENT_ORDER_ID = _order.RECEIPT_ID;
            systemPar.TASK_TYPE = TaskType.Putaway;
            systemPar.TASK_TYPE_NAME = string.Empty;
            systemPar.WH_ID = _order.WH_ID;

            spresult = _executeSql.GeneratePutawayTaskParseNew(systemPar, sysPar, _order.RECEIPT_ID);

            GeneratePutawayTaskParseResultHandle(spresult, optType);
        }
#endif




        public void AutoGeneratePutawayTask(List<putaway_detail> putawayDetailList, string receiptId = null) => NewAutoGeneratePutawayTask(putawayDetailList);

        /// <summary>
        /// Runs only when auto task creation was requested on this processor or the system switch
        /// is on, and lines are supplied. Every line must get a suggested location or the whole
        /// call fails.
        /// </summary>
        public void NewAutoGeneratePutawayTask(List<putaway_detail> putawayDetailList)
        {
            if ((!AutoPutawayCreateTask &&
                 !CacheSysSetting.IsSettingSwitchOn(_unity,
                     "SYS-10153")) ||
                putawayDetailList == null || !putawayDetailList.Any())
            {
                return;
            }

            Dictionary<putaway_detail, SuggectLocResponseDTO> datas =
                new Dictionary<putaway_detail, SuggectLocResponseDTO>();

            foreach (putaway_detail item in putawayDetailList)
            {
                // One location per line is requested, and lines on the same LPN are asked to share
                // a location.
                var suggestLocRes = this.GetSuggestLocs(item, new SuggestLocOptions()
                {
                    SuggestLocQty = 1,
                    SuggestLocBatchCount = 500,
                    IsSameLpnToSameLoc = true
                });
                if (suggestLocRes == null || !suggestLocRes.LocIds.Any())
                {
                    throw new BusinessException(
                        $"上架明细：{item.RECEIPT_ID},{item.LINE_ID}获取建议货位为空,{LogEx.GetTransactionId()}");
                }

                datas.Add(item, suggestLocRes);
            }

            // Lines are grouped by their first suggested location, so each target location becomes
            // one entry for task creation.
            var taskDetailList = CreateTasks(
                datas.GroupBy(g => g.Value.LocIds.First()).ToDictionary(k => k.Select(s => s.Key).ToList(),
                    v => v.Key), _order.RECEIPT_ID);

            taskDetailList.ForEach(f =>
            {
                // Rule fields are copied from the line whose receipt and line id match the task's
                // receipt and putaway line.
                var rule = datas.First(d => d.Key.RECEIPT_ID == f.RECEIPT_ID && d.Key.LINE_ID == f.PT_LINE_ID).Value.RuleDetail;
                f.PUTAWAY_RULE_ID = rule.PUTAWAY_RULE_ID;
                f.PUTAWAY_RULE_LINE_ID = rule.LINE_ID;
                f.IS_CREATE_DEVICE_TASK = rule.IS_GENERATE_DEVICE_TASK;
            });
            //撤销会用.
            this.RelatedData.SetPutawayTaskDetail(taskDetailList);
            this._putawayTaskDetailList = taskDetailList;
        }

        /// <summary>
        /// The suggested locations and the putaway rule line for one putaway line: its receipt,
        /// owner, SKU, pallet, case, key lot, pack, physical property and the quantity still to put
        /// away go to IReceiptService.CalcSuggestLocIds with options (the request is built as
        /// DefaultGroupPutawayDetailSuggestLocProcess builds it for a group of lines).
        /// </summary>
        public SuggectLocResponseDTO GetSuggestLocs(putaway_detail detail, SuggestLocOptions options)
        {
            var request = new SuggestLocRequestDTO()
            {
                ReceiptId = detail.RECEIPT_ID,
                OwnerId = detail.OWNER_ID,
                SkuOwnerId = detail.SKU_OWNER_ID ?? detail.OWNER_ID,
                SkuId = detail.SKU_ID,
                LpnId = CommonMethod.GetRealString(detail.LPN_ID) ?? string.Empty,
                CaseId = CommonMethod.GetRealString(detail.CASE_ID) ?? string.Empty,
                KeyLot = detail.KEY_LOT,
                PackId = detail.PACK_ID,
                PtLineId = detail.LINE_ID,
                Qty = CommonMethod.GetDecReduce(detail.RECEIVED_QTY, detail.PUTAWAY_QTY),
                Lot = new LotAttributeDTO()
                {
                    SKU_PROPERTY = string.IsNullOrEmpty(detail.SKU_PROPERTY) ? "OK" : detail.SKU_PROPERTY
                }
            };
            return _unity.Resolve<SCM.WMS7.Service.IService.IReceiptService>().CalcSuggestLocIds(request, options);
        }

        /// <summary>
        /// A new putaway task (Processing) for qty of the putaway line to loc, carrying the line's
        /// SKU, lot, pallet and case (as ManualPutaway builds it).
        /// </summary>
        private putaway_task_detail BuildTask(putaway_detail detail, string loc, decimal? qty, string priority = null, string suggestPTLoc = "")
        {
            return new putaway_task_detail()
            {
                WH_ID = Order.WH_ID,
                GUID = Guid.NewGuid().ToString("N"),
                RECEIPT_ID = detail.RECEIPT_ID,
                PT_LINE_ID = detail.LINE_ID,
                RECEIPT_LINE_ID = detail.RECEIPT_LINE_ID,
                FROM_GUID = "",
                FROM_TABLE = "",
                PT_STATUS_SC = PutawayStatus.Processing,
                OWNER_ID = detail.OWNER_ID,
                SKU_OWNER_ID = detail.SKU_OWNER_ID,
                SKU_ID = detail.SKU_ID,
                SKU_NAME = detail.SKU_NAME,
                PACK_ID = detail.PACK_ID,
                UOM_ID = detail.UOM_ID,
                EA_UOM_ID = detail.EA_UOM_ID,
                PACK_QTY = detail.PACK_QTY,
                LOT = detail.LOT,
                KEY_LOT = detail.KEY_LOT,
                PUTAWAY_QTY = Convert.ToDecimal(qty),
                LOC = detail.LOC,
                LPN_ID = detail.LPN_ID,
                CASE_ID = detail.CASE_ID,
                LOT_ATTR01 = detail.LOT_ATTR01,
                LOT_ATTR02 = detail.LOT_ATTR02,
                LOT_ATTR03 = detail.LOT_ATTR03,
                LOT_ATTR04 = detail.LOT_ATTR04,
                LOT_ATTR05 = detail.LOT_ATTR05,
                LOT_ATTR06 = detail.LOT_ATTR06,
                LOT_ATTR07 = detail.LOT_ATTR07,
                LOT_ATTR08 = detail.LOT_ATTR08,
                LOT_ATTR09 = detail.LOT_ATTR09,
                LOT_ATTR10 = detail.LOT_ATTR10,
                LOT_ATTR11 = detail.LOT_ATTR11,
                LOT_ATTR12 = detail.LOT_ATTR12,
                LOT_ATTR13 = detail.LOT_ATTR13,
                LOT_ATTR14 = detail.LOT_ATTR14,
                LOT_ATTR15 = detail.LOT_ATTR15,
                LOT_ATTR16 = detail.LOT_ATTR16,
                LOT_ATTR17 = detail.LOT_ATTR17,
                LOT_ATTR18 = detail.LOT_ATTR18,
                LOT_ATTR19 = detail.LOT_ATTR19,
                LOT_ATTR20 = detail.LOT_ATTR20,
                LOT_ATTR21 = detail.LOT_ATTR21,
                LOT_ATTR22 = detail.LOT_ATTR22,
                LOT_ATTR23 = detail.LOT_ATTR23,
                LOT_ATTR24 = detail.LOT_ATTR24,
                LOT_ATTR25 = detail.LOT_ATTR25,
                LOT_ATTR26 = detail.LOT_ATTR26,
                LOT_ATTR27 = detail.LOT_ATTR27,
                LOT_ATTR28 = detail.LOT_ATTR28,
                LOT_ATTR29 = detail.LOT_ATTR29,
                LOT_ATTR30 = detail.LOT_ATTR30,
                FACTORY_CODE = detail.FACTORY_CODE,
                STORAGE_LOCATION = detail.STORAGE_LOCATION,
                EXTERNAL_LOT = detail.EXTERNAL_LOT,
                PRODUCE_DATE = detail.PRODUCE_DATE,
                EXPIRE_DATE = detail.EXPIRE_DATE,
                SKU_PROPERTY = detail.SKU_PROPERTY,
                RECEIPT_DATE = detail.RECEIPT_DATE,
                VENDOR_ID = detail.VENDOR_ID,
                VOLUME = detail.VOLUME,
                GROSS_WGT = detail.GROSS_WGT,
                NET_WGT = detail.NET_WGT,
                UNIT_PRICE = detail.UNIT_PRICE,
                SUGGEST_LOC = string.IsNullOrEmpty(suggestPTLoc)?loc: suggestPTLoc,
                TO_LOC = loc,
                TO_LPN_LOC = loc,
                TO_CASE_ID = detail.CASE_ID,
                TO_KEY_LOT = detail.KEY_LOT,
                TO_LOT = detail.LOT,
                TO_LPN_ID = detail.LPN_ID,
                ASSIGN_BY = "",
                ASSIGN_DATE = DateTime.Now,
                CONFIRM_BY = "",
                CONFIRM_DATE = DateTime.Now,
                GET_BY = "",
                GET_DATE = DateTime.Now,
                IS_ASSIGN = "",
                IS_GET_TASK = "",
                PRIORITY = string.IsNullOrWhiteSpace(priority) ? "" : priority,
                REQUIRED_PUTAWAY_DATE = DateTime.Now,
            };
        }

        /// <summary>
        /// Creates the putaway task of the line to loc for qty (default: what is received and not yet
        /// tasked, RECEIVED_QTY - PUTAWAY_QTY), as ManualPutaway does but left to the caller to
        /// commit: the task is added (through the separate unit of work when one is set), the stock
        /// is moved to the task (PutawayTask), and the line's tasked quantity and status follow.
        /// isGenerateDeviceTask marks the task for a device task. Returns the created tasks.
        /// </summary>
        public List<putaway_task_detail> CreateTask(putaway_detail detail, string loc, bool isGenerateDeviceTask = false, decimal? qty = null)
        {
            var taskQty = qty ?? CommonMethod.GetDecReduce(detail.RECEIVED_QTY, detail.PUTAWAY_QTY);
            if (taskQty <= 0)
            {
                return new List<putaway_task_detail>();
            }
            CheckPutawayDetailStatus(detail);
            var task = BuildTask(detail, loc, taskQty);
            task.IS_CREATE_DEVICE_TASK = isGenerateDeviceTask ? DIC_YORN.YES : DIC_YORN.NO;
            CommonMethod.ConvertNULL(task);
            CommonMethod.AutoFillModelData(task, _unity, true);
            if (newUnitofWork != null)
            {
                newUnitofWork.Insert(task);
            }
            else
            {
                _repo.Insert(task);
            }
            PutawayTaskDetailList.Add(task);
            _invTransRecord.ExecuteSpInventory(_unitofWork, task, "putaway_task_detail", DIC_YORN.YES, InvOperationType.PutawayTask,
                CommonMethod.GetDecValue(task.PUTAWAY_QTY), updateSql: newUnitofWork?.ExecuteSql);
            detail.PT_STATUS_SC = ProcessStatus.Processing;
            detail.PUTAWAY_QTY = detail.PUTAWAY_QTY.GetValueOrDefault() + taskQty;
            if (newUnitofWork != null)
            {
                newUnitofWork.Update(detail);
            }
            else
            {
                _repo.Update(detail);
            }
            return new List<putaway_task_detail> { task };
        }

        /// <summary>
        /// The tasks of each group of putaway lines to its location (CreateTask per line).
        /// </summary>
        public List<putaway_task_detail> CreateTasks(Dictionary<List<putaway_detail>, string> locWithPutawayDetails, string receiptId)
        {
            var tasks = new List<putaway_task_detail>();
            foreach (var item in locWithPutawayDetails)
            {
                foreach (var detail in item.Key.Where(n => n.RECEIPT_ID == receiptId || string.IsNullOrEmpty(receiptId)))
                {
                    tasks.AddRange(CreateTask(detail, item.Value));
                }
            }
            return tasks;
        }

        private void SendPutawayTaskMessage(IWmsWorkContext unity,string receiptId)
        {
            var loginUser = Utility.GetLoginUser();
            var sessionId = Utility.GetUserSessionID();
            var whId = CommonMethod.GetWhGid(unity);

            MessageTool.SaveEventLog(
                "WMS",
                "生成上架任务",
                new
                {
                    RECEIPT_ID = receiptId, 
                    WH_ID=whId
                }.JsonSerializer(),
                loginUser, sessionId, null, null, whId,
                   receiptId, _wh);
        }

        /// <summary>
        /// Only sets reverse direction; nothing else is cancelled here.
        /// </summary>
        public override void CancelAll(string id)
        {
            IsForward = true;
        }

        /// <summary>
        /// Looks up sku and sku rule under the SKU owner when given, else the owner. The putaway
        /// rule comes from the sku rule, falling back to the owner's rule, and only active rule
        /// details are used.
        /// </summary>
        public List<string> CalcSuggestLoc(string? ownerId, string? skuOwnerId, string? skuId, string? receiptId)
        {
            // The SKU is added to the owner cache first so the lookups below can find it.
            cacheOwnerInfo.AddSkus(skuOwnerId ?? ownerId, new[] { skuId });
            var query = new SuggestLocRequestDTO();
            query.OwnerId = ownerId;
            query.SkuId = skuId;

            query.SkuOwnerId = skuOwnerId;
            query.ReceiptId = receiptId;

            var sku = this.cacheOwnerInfo.GetSku(query.SkuOwnerId ?? query.OwnerId, query.SkuId, false);
            this.CheckSkuExists(sku, query.SkuOwnerId ?? query.OwnerId, query.SkuId);

            var skuRule = this.cacheOwnerInfo.GetSkuRule(query.SkuOwnerId ?? query.OwnerId, query.SkuId);
            this.CheckSkuRuleExists(skuRule, query.SkuOwnerId ?? query.OwnerId, query.SkuId);

            // The owner record is read only when the sku rule has no putaway rule; an empty result
            // from both stops with an error.
            var ruleId = skuRule.PUTAWAY_RULE_ID ?? cacheOwnerInfo.GetOwner(query.OwnerId, false).PUTAWAY_RULE_ID;
            this.CheckSettingPutawayRuleExists(ruleId, query.SkuOwnerId ?? query.OwnerId, query.SkuId);
            var ruleDetails = _repo.GetByQuery<putaway_rule_detail>(n =>
                n.PUTAWAY_RULE_ID == ruleId &&
                n.IS_ACTIVE == DIC_YORN.YES);
            return this.CalcSuggestLoc(query, ruleId, ruleDetails);
        }

        /// <summary>
        /// The suggested locations of request under putaway rule ruleId, limited to the lines of
        /// ruleDetails (IReceiptService.CalcSuggestLocIds tries them in their sequence order).
        /// </summary>
        private List<string> CalcSuggestLoc(SuggestLocRequestDTO request, string ruleId, List<putaway_rule_detail> ruleDetails)
        {
            CheckPutawayRuleExists(ruleDetails, ruleId);
            var options = new SuggestLocOptions { PutawayRuleId = ruleId, putawayRuleLineIds = ruleDetails.Select(n => n.LINE_ID).ToList() };
            return _unity.Resolve<SCM.WMS7.Service.IService.IReceiptService>().CalcSuggestLocIds(request, options).LocIds;
        }

        private void CheckPutawayRuleExists(List<putaway_rule_detail> ruleDetails, string ruleId)
        {
            if (ruleDetails.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]没有规则明细"), C.R("PUTAWAY_RULE_ID"), ruleId));
            }
        }

        private void CheckSettingPutawayRuleExists(string ruleId, string ownerId, string skuId)
        {
            if (string.IsNullOrEmpty(ruleId))
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}[{3}]没有设置{4}"), C.R("OWNER_ID"), ownerId, C.R("SKU_ID"),
                    skuId, C.R("PUTAWAY_RULE_ID")));
            }
        }

        private void CheckSkuRuleExists(sku_rule skuRule, string ownerId, string skuId)
        {
            if (skuRule == null)
            {
                throw new BusinessException(
                    string.Format(C.R("{0}[{1}]{2}[{3}]不存在或已删除"), C.R("OWNER_ID"), ownerId, C.R("SKU_ID"), skuId));
            }
        }

        private void CheckSkuExists(sku sku, string ownerId, string skuId)
        {
            if (sku == null)
            {
                throw new BusinessException(
                    string.Format(C.R("{0}[{1}]{2}[{3}]不存在货已删除"), C.R("OWNER_ID"), ownerId, C.R("SKU_ID"), skuId));
            }
        }
    }
}
