/*
 * Manages inventory transfer orders: it creates them in batches, hands allocation to another
 * service, cancels allocations, confirms picked stock, and builds order DTOs from inbound
 * requests. Most operations read one shared snapshot given through SetReleaseData; Order, Details,
 * PickInfos, ProcessList and the lot lookups all read from it, so it must be set before Allocate,
 * CancelAllocate or Confirm. SetOperation decides whether flow checks, pick-task checks and header
 * updates run. EnableUnitOfWorkWrap and DisabledAutoCommit decide where row updates are queued and
 * whether Commit writes. CancelAllocate and Confirm update pick and detail rows and inventory,
 * then recompute the header status and process-step stamps before calling Commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Inv;
using System.Linq.Expressions;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models.View;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Service.Common.EFEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Api;

namespace SCM.WMS7.Service.Common.Processor.Inv
{
    /// <summary>
    /// 库存转移流程处理器
    /// </summary>
    public partial class InvTransferProcessor
    {
        #region 基础依赖

        /// <summary>
        /// Every dependency is resolved at construction, so the work context must already be able
        /// to supply every type that InitByUnity asks for.
        /// </summary>
        public InvTransferProcessor(IWmsWorkContext unity)
        {
            // This assignment must come first because InitByUnity resolves everything through
            // _unity.
            _unity = unity;
            InitByUnity();
        }

        /// <summary>
        /// Takes the repository, units of work, services and caches of the work context (the user
        /// and session are read lazily by their properties).
        /// </summary>
        private void InitByUnity()
        {
            _repo = _unity.Resolve<CrudRepositoryBase>();
            _unitofWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
            _unitOfWorkWrap = _unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            _invTransferService = _unity.Resolve<InvTransferService>();
            // The warehouse model is used later in several ways: its database type picks the SQL
            // service and the Oracle statement splitting, and its GID is written into event logs.
            _whModel = CommonMethod.GetWh(_unity);
            _nextNumberGenService = _unity.Resolve<NextNumGenService>();
            _invcommonMethod = _unity.Resolve<InvCommonMethod>();
            // Maps transfer status codes to display names for error and log texts.
            _sysCode = new SysCodeSetting(SysCodeSetting.TRANSFER_STATUS, _unity);
            _operationLogProcessor = _unity.Resolve<IOperationLogProcessor>();
            _invFunction = _unity.Resolve<InvFunction>();
            // This buffer receives queued update statements whenever the UnitOfWorkWrap path is
            // not enabled.
            _execSql = new StringBuilder();
        }
        /// <summary>
        /// The work context every later Resolve call goes through. The login user and session id
        /// are not read from it; they come from UserContext.
        /// </summary>
        protected IWmsWorkContext _unity;

        #endregion

        private CrudRepositoryBase _repo;
        private UnitOfWork<scmwmsContext> _unitofWork;
        private InvTransferService _invTransferService;
        private SCM.RoleManage.DTO.WHConfigQueryDTO _whModel;
        private NextNumGenService _nextNumberGenService;
        private InvCommonMethod _invcommonMethod;
        /// <summary>
        /// When this is null, CheckFlow and CheckWavePickTaskDoing skip their checks and
        /// UpdateOrder leaves the header untouched.
        /// </summary>
        private InvtransferOperation _operation;
        private SysCodeSetting _sysCode;
        /// <summary>
        /// The shared snapshot of header, details, picks, process steps and lot data. Order reads
        /// it without a null guard, so any operation run before SetReleaseData ends in a
        /// NullReferenceException.
        /// </summary>
        private CacheInvTransferRelatedData _relatedData;
        /// <summary>
        /// Holds the per-detail pick lists given through SetParam.
        /// </summary>
        private Dictionary<inv_transfer_detail, List<inv_transfer_pick_detail>> _dicDetail;
        private IOperationLogProcessor _operationLogProcessor;

        /// <summary>
        /// The login user and session id are filled on first read by LoginUser and UserSSID and
        /// then reused for the life of this instance.
        /// </summary>
        private DTO_LOGIN_USER_INFO _user;        
        private string _ssid;

        /// <summary>
        /// A format string that puts one statement ({0}) inside an Oracle begin/end block.
        /// </summary>
        private const string ORACLE_TRANS_FORMAT = "begin {0}; end;";

        #region 批量操作及execSql优化实现字段

        /// <summary>
        /// 是否自动提交，批量操作高效方式下，该字段会被自动关闭
        /// </summary>
        private bool _isAutoCommit;
        /// <summary>
        /// Commit flushes this wrapper into the unit of work before the unit of work itself
        /// commits.
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> _unitOfWorkWrap;
        /// <summary>
        /// When true, update statements go to the wrapper's ExecuteSql, pick rows are deleted
        /// through the wrapper's BatchDelete, and inventory transaction rows are inserted through
        /// the wrapper. When false, _execSql, the repository and the DbContext are used instead.
        /// </summary>
        private bool _isEnableUnitWorkWrap;
        private StringBuilder _execSql;
        #endregion

        /// <summary>
        /// Creates each transfer in its own database transaction, so a failure rolls back only that
        /// order. The returned list holds a result entry for each order, in input order.
        /// </summary>
        public List<SyncResult> CreateInvTransfer(List<InvTransferEditDTO> invTransfers, bool isAllocated, bool isConfirmed)
        {
            var result = new List<SyncResult>();
            // Reserves all transfer numbers in one request. For three orders it asks for three
            // numbers and assigns tranferIds[0], [1] and [2] in turn, so the returned list must
            // have at least invTransfers.Count entries.
            var tranferIds = _nextNumberGenService.GenNextNumStr("INV_TRANSFER", invTransfers.Count, null, _whModel);
            int i = 0;
            foreach (var invTransfer in invTransfers)
            {
                // Each order gets its service from its own child container, which is disposed once
                // that order is done.
                using (var childcontainer = UnityTool.GetCreateChildContainer())
                {
                    var tranferService = childcontainer.Resolve<InvTransferService>();
                    invTransfer.TRANSFER_ID = tranferIds[i++];
                    // Every detail must carry the header's new ID before AddDetails runs.
                    invTransfer.InvTransferDetails.ForEach(n => n.TRANSFER_ID = invTransfer.TRANSFER_ID);
                    // The transaction is opened on the shared unit of work's context, so the
                    // Commit below saves inside it.
                    using (var transaction = _unitofWork.DataContext.Database.BeginTransaction())
                    {
                        try
                        {
                            tranferService.SetData(invTransfer,true);
                            tranferService.AddDetails(invTransfer.InvTransferDetails);
                            // Confirmation wins over allocation: with both flags true, only
                            // AddComplatedDetails runs. isAllocated matters only when isConfirmed
                            // is false.
                            if (isConfirmed) //确认
                            {
                                tranferService.AddComplatedDetails();
                            }
                            else
                            {
                                if (isAllocated) //分配
                                {
                                    tranferService.AddAllocateDetails();
                                }
                            }
                            result.Add(new SyncResult() { IS_OK = "Y", DATA_ID = invTransfer.TRANSFER_ID });
                            // The unit of work saves its changes first, and the database
                            // transaction then makes them permanent.
                            _unitofWork.Commit(true); //保存
                            transaction.Commit();
                            // Runs only after the transaction has committed.
                            tranferService.SendOMSMessage(); //发送消息给OMS
                        }
                        catch (Exception ex)
                        {
                            // The exception message is recorded for this order, its transaction is
                            // rolled back, and the loop moves on to the next order.
                            result.Add(new SyncResult() { IS_OK = "N", DATA_ID = invTransfer.TRANSFER_ID, ERROR_MSG = ex.Message });
                            transaction.Rollback();
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// 处理当前用户ssid
        /// </summary>
        private string UserSSID
        {
            get
            {
                // The session id is fetched once and cached. Later reads return the same value
                // even if the ambient session changes.
                if (null == _ssid)
                {
                    _ssid = UserContext.GetUserSessionID();
                }
                return _ssid;
            }
        }

        private DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                // Same lazy caching as UserSSID, here for the login user.
                if (null == _user)
                {
                    _user = UserContext.GetLoginUser();
                }
                return _user;
            }
        }

        private List<inv_transfer_detail> allDetails;
        /// <summary>
        /// Unlike Details, this loads every detail of the current transfer from the repository
        /// rather than the snapshot. It is cached on first read and stays tied to the Order seen at
        /// that moment.
        /// </summary>
        private List<inv_transfer_detail> AllDetails
        {
            get
            {
                if (null == allDetails)
                {
                    allDetails = _repo.GetByQuery<inv_transfer_detail>(p => p.TRANSFER_ID == Order.TRANSFER_ID);
                }

                return allDetails;
            }

        }

        /// <summary>
        /// Must run before Allocate, CancelAllocate or Confirm. Every snapshot-based property reads
        /// from this object.
        /// </summary>
        public void SetReleaseData(CacheInvTransferRelatedData relatedData)
        {
            _relatedData = relatedData;
        }

        /// <summary>
        /// 分配 SetReleaseData 设置的调拨单的明细（同 InvTransferAppService.TransferAllocateAsPossible 交给 InvTransferServiceNew 分配）
        /// </summary>
        public void Allocate()
        {
            // Allocation is delegated to InvTransferServiceNew, which receives the same snapshot
            // with its order and details.
            CheckOrderExist();
            var transferProc = _unity.Resolve<InvTransferServiceNew>();
            transferProc.SetReleaseData(_relatedData);
            transferProc.Init(_relatedData.GetOrder());
            transferProc.SetDetails(_relatedData.GetDetails());
            transferProc.Allocate();
        }

        /// <summary>
        /// The operation flags gate the flow check, the pick-task check and the header update in
        /// UpdateOrder.
        /// </summary>
        public void SetOperation(InvtransferOperation operation)
        {
            _operation = operation;
        }

        public void SetParam(Dictionary<inv_transfer_detail, List<inv_transfer_pick_detail>> dicDetail)
        {
            _dicDetail = dicDetail;
        }

        #region 库存转移明细行及拣配行信息缓存优化
        /// <summary>
        /// Nothing is cached here; each read asks the snapshot for the order again.
        /// </summary>
        private inv_transfer Order
        {
            get
            {
                return _relatedData.GetOrder();
            }
        }

        private List<inv_transfer_detail> _details;
        /// <summary>
        /// A list given through SetDetail overrides the snapshot details. Until then, each read
        /// returns the snapshot's list.
        /// </summary>
        private List<inv_transfer_detail> Details
        {
            get
            {
                if (null == _details)
                {
                   return _relatedData.GetDetails();
                }
                else
                {
                    return _details;
                }
            }
        }

        /// <summary>
        /// All picks in the snapshot. CancelAllocate walks and deletes every one of them, not only
        /// the filtered ones.
        /// </summary>
        private List<inv_transfer_pick_detail> PickInfos
        {
            get
            {
                return _relatedData.GetPicks();
            }
        }

        /// <summary>
        /// 获取流程单
        /// </summary>
        private List<inv_transfer_status> ProcessList
        {
            get
            {
                return _relatedData.GetProcessList();
            }
        }
        #endregion
        #region 分配、确认


        /// <summary>
        /// 验证是否有波次拣配任务在执行
        /// </summary>
        private void CheckWavePickTaskDoing()
        {
            //取消确认与确认时需要验证是否有拣配任务正在执行
            if (_operation == null || !_operation.IsCheckPickTask) return;
            // The PickTask lock for this warehouse is acquired and then released when the using
            // block ends, so nothing is held after the method returns. Only what Lock does while
            // acquiring can stop the caller.
            using (var cacheLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("PickTask"))
            {
                cacheLock.SetWhId(CommonMethod.GetWhGid(_unity));
                cacheLock.SetExpireTime(10);
                cacheLock.SetRelatedCondition(true);
                cacheLock.Lock();
            }
        }

        /// <summary>
        /// 检查库存转移头表是否存在
        /// </summary>
        private void CheckOrderExist()
        {
            // Stops the operation when the snapshot has no header row.
            if (null == Order)
            {
                throw new BusinessException(C.R("AssetsManager_000018"));
            }
        }

        private void CheckAfterFlag()
        {
            // When TR_UDF10 holds the text of the Confirmed status, both cancel and confirm are
            // refused.
            if (InvTransferStatus.Confirmed.ToString() == Order.TR_UDF10)
            {
                throw new BusinessException(C.R("正在转移确认"));
            }
        }

        /// <summary>
        /// 检查单据流程状态
        /// </summary>
        /// <param name="flowStatus">流程状态</param>
        private void CheckFlow(int flowStatus, bool IsForward = false)
        {
            // The check runs only when an operation is set and its IsCheckFlowStatus flag is true.
            // CancelAllocate passes IsForward true, Confirm passes false.
            if (_operation == null || !_operation.IsCheckFlowStatus) return;

            _invcommonMethod.CheckInvTransferStatus(_unity, this.Order.TRANSFER_ID, flowStatus, IsForward);
        }

        /// <summary>
        /// 验证当前明细分配数量
        /// </summary>
        private void CheckDetailAllocatedQty(inv_transfer_detail detail)
        {
            // A null allocated quantity counts as zero, so it is rejected too.
            if (detail.TRANSFER_ALLOCATED_QTY.GetValueOrDefault() == 0)
            {
                throw new BusinessException(C.R("Inv_000103"));
            }
        }

        /// <summary>
        /// 检查物料分配状态
        /// </summary>
        /// <param name="detail"></param>
        private void CheckDetailAllocatedStatus(inv_transfer_detail detail, params int[] status)
        {
            // An empty status list means no restriction. Confirm calls this method without
            // statuses, so there it never throws.
            if (status.Length > 0 && !status.Contains(detail.TRANSFER_STATUS_SC))
            {
                // The message lists the display names of the allowed statuses, joined by commas.
                throw new BusinessException(String.Format(C.R("Inv_000152"), String.Join(",", status.Select(n => _sysCode.GetDetailName(n.ToString())))));
            }
        }

        /// <summary>
        /// 检查物料状态
        /// </summary>
        /// <param name="detail"></param>
        private void CheckDetailStatus(inv_transfer_detail detail, int[] status)
        {
            // A closed line is rejected first, whatever status list was passed.
            var closedFlagList = new List<int>() { InvTransferStatus.Closed };
            if (closedFlagList.Contains(detail.TRANSFER_STATUS_SC))
            {
                throw new BusinessException(string.Format(C.R("Inv_000141"), _sysCode.GetDetailName(CommonStatus.Closed.ToString()), detail.LINE_ID));
            }
            // After that, a non-empty list must contain the line's current status.
            if (status.Length > 0 && !status.Contains(detail.TRANSFER_STATUS_SC))
            {
                throw new BusinessException(string.Format(C.R("Inv_000142"), _sysCode.GetDetailName(CommonStatus.Closed.ToString()), detail.LINE_ID));
            }
        }

        /// <summary>
        /// 库存转移明细物料检查
        /// </summary>
        private void CheckTransferDetail() 
        {
            // Requires at least one detail. A null list and an empty list are treated the same
            // way.
            if (null == Details || Details.Count == 0)
            {
                throw new BusinessException(C.R("Inv_000215"));
            }
        }

        /// <summary>
        /// Replaces the snapshot details that the Details property returns.
        /// </summary>
        public void SetDetail(List<inv_transfer_detail> details)
        {
            _details = details;
        }

        /// <summary>
        /// 取消分配
        /// </summary>
        public List<SyncResult> CancelAllocate()
        {
            // An empty result means no pick was in the New status, so nothing was changed or
            // committed.
            var result = new List<SyncResult>();

            var step = InvTransferStatus.Allocated;

            //取消分配
            CheckOrderExist();
            // Checks the flow in the cancel direction (IsForward true) against the Allocated step.
            CheckFlow(step, true);
            CheckAfterFlag();

            CheckWavePickTaskDoing();

            // Only picks of this transfer that are still New can be cancelled. If there are none,
            // the method returns before any write.
            var pickListForCancel = PickInfos.Where(q => q.TRANSFER_ID == Order.TRANSFER_ID && q.TRANSFER_STATUS_SC == InvTransferStatus.New).ToList();

            if (pickListForCancel.Count == 0)
            {
                return result;
            }

            var pickList = pickListForCancel.GroupBy(n => n.LINE_ID);
            var lineIds = pickList.Select(n => n.Key).ToArray();
            // The affected details are mapped into detailList, and the loop edits these entries
            // rather than the ones in Details.
            var detailList = AutoMapperTool.Map<List<inv_transfer_detail>, List<inv_transfer_detail>>(Details.Where(q => lineIds.Contains(q.LINE_ID)).ToList());

            var _inv = _unity.Resolve<InvCommonMethod>();

            var _invTransRecord = _unity.Resolve<InvTransRecord>();

            // The SQL service is chosen by the warehouse database type in upper case.
            var sqlService = _unity.Resolve<IOutboundSql>(_whModel.WH_DATABASE_TYPE.ToUpper());
            // The loop walks every cached pick, so each pick must belong to a line in detailList;
            // otherwise First throws.
            foreach (var pickModel in this.PickInfos)
            {
                //推荐/已分配的拣配任务才能取消
                if (pickModel.TRANSFER_STATUS_SC.Equals(InvTransferStatus.Confirmed))
                {
                    throw new BusinessException(C.R("Inv_000099"));
                }

                inv_transfer_detail detail = detailList.First(w => w.LINE_ID == pickModel.LINE_ID);

                if (detail.TRANSFER_STATUS_SC.Equals(InvTransferStatus.Confirmed))
                {
                    throw new BusinessException(C.R("Inv_000099"));
                }

                // For example, 10 allocated minus a pick of 4 leaves 6. The line status is then
                // recomputed from the line's remaining state.
                detail.TRANSFER_ALLOCATED_QTY -= pickModel.TRANSFER_QTY;
                detail.TRANSFER_STATUS_SC = _inv.GetInvTransferDetailStatus(pickModel.TRANSFER_ID, pickModel.LINE_ID.ToString(), _unity, detail);

                // The pick quantity is sent negated (4 becomes −4). The update must report exactly
                // one affected row, or the cancel fails.
                if (sqlService.InvTransferAllocateUpdateInvTransferDetail(detail, pickModel.TRANSFER_QTY.GetValueOrDefault() * (0 - 1), (_isEnableUnitWorkWrap ? _unitOfWorkWrap?.ExecuteSql : _execSql)) != 1)
                {
                    throw new BusinessException(C.R("Inv_000098"));
                }

                // Writes the inventory side of the released allocation for this pick, into the
                // same SQL sink as the detail update.
                _invTransRecord.ExecuteSpInventory(_unitofWork
                    , pickModel, "inv_transfer_pick_detail"
                    , "N"
                    , InvOperationType.TransferAllocate
                    , CommonMethod.GetDecReduce(new decimal?[] { 0, pickModel.TRANSFER_QTY })
                    , updateSql: _isEnableUnitWorkWrap ? _unitOfWorkWrap?.ExecuteSql : _execSql

                );
            }

            // Every cached pick is deleted by GUID. The wrapper path uses a CONTAINS query, the
            // other path a repository lambda.
            var guids = PickInfos.Select(s => s.GUID).ToList();
            if (_isEnableUnitWorkWrap)
                _unitOfWorkWrap.BatchDelete<SCM.WMS7.Model.Models.inv_transfer_pick_detail>(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel
                {
                    Items = new List<Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem>() { new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
                    {
                        Field = "GUID",
                        Method= Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.CONTAINS,
                        Value = guids.ToArray() }
                    }
                });
            else
                _repo.BatchDelete<inv_transfer_pick_detail>(d => guids.Contains(d.GUID));



            // Recomputes the header status in the cancel direction from all details of the
            // transfer.
            OrgUpdateOrderStatus(step, true);

            // The log text is the Allocated display name wrapped in '#' marks.
            var newStatus = _sysCode.GetDetailName(InvTransferStatus.Allocated.ToString());

            _operationLogProcessor.UdfLog(new UdfOperationInfo
            {
                BussnessId = Order.TRANSFER_ID,
                OperationModule = OperationModule.TRANSFER,
                OperationLog = "#" + newStatus + "#"
            });

            _unity.Resolve<MessageTool>().SaveUdfPostEventLog("库存转移取消分配", new { Order.TRANSFER_ID, wh = _whModel.WH_GID }, Order.TRANSFER_ID);

            // Commit writes only when auto-commit is on; otherwise the caller must commit the
            // batched work itself.
            Commit();

            // One success row is returned for each cached detail, including lines that had nothing
            // to cancel.
            foreach (var d in Details)
            {
                result.Add(new SyncResult() { IS_OK = "Y", DATA_ID = Order.TRANSFER_ID, DATA_LINE_ID = d.LINE_ID.ToString() });
            }
            return result;
        }

        /// <summary>
        /// 原始方法--返回原始状态，根据是否执行status
        /// </summary>
        /// <param name="step"></param>
        /// <param name="isCancel"></param>
        protected virtual void OrgUpdateOrderStatus(int step, bool isCancel, bool isReloadDetail = false, int status = 0)
        {
            // A Closed step is copied straight to the header. Every other step is derived from the
            // detail statuses.
            if (step == InvTransferStatus.Closed)
            {
                Order.TRANSFER_STATUS_SC = step;
            }
            else
            {
                if (isReloadDetail)
                {
                    // Reloading refreshes the details and process rows from the database, so
                    // changes written by SQL just before are seen.
                    AllDetails.ForEach(f => _repo.Reload(f));

                    //事务流程状态
                    ProcessList.ForEach(f => _repo.Reload(f));
                }

                // AllDetails must not be empty; with no details, detailStatus[0] below throws.
                var detailStatus = AllDetails.Select(n => n.TRANSFER_STATUS_SC).Distinct().ToList();


                // Mixed line statuses, or a single status that is not a process step, send the
                // header down the max-status path. Suppose lines are at 20 and 30, and 30 is a
                // step whose preceding code by SEQ_NO is 20: the header becomes 20.
                if (detailStatus.Count > 1 || !ProcessList.Any(n => n.STATUS == detailStatus[0]))
                {
                    //获得所有流程状态
                    var ibProcess = new SysCodeSetting(SysCodeSetting.TRANSFER_STATUS, _unity);

                    //当前详细物料转移状态，取最大值 
                    var maxDetailStatus = detailStatus.Max();

                    if (ProcessList.Any(n => n.STATUS == maxDetailStatus))
                    {
                        //单据头表转移到状态应为详细最大状态的上一个状态
                        var theDetail = ibProcess.GetDetail(maxDetailStatus.ToString());

                        // Last throws when no code has a lower SEQ_NO than the max status.
                        Order.TRANSFER_STATUS_SC = Convert.ToInt32(ibProcess.Details.OrderBy(n => n.SEQ_NO).Last(n => n.SEQ_NO < theDetail.SEQ_NO).SYS_CODE);
                    }
                    else
                    {
                        // When the max status is not a process step, the header simply takes that
                        // max status.
                        Order.TRANSFER_STATUS_SC = maxDetailStatus;
                    }
                }
                else
                {
                    // When all lines share a status that is a process step, a cancel moves the
                    // header to the previous step; any other call sets it to step.
                    Order.TRANSFER_STATUS_SC = isCancel ? PrevProcess.STATUS : step;
                }
            }
            // A status not divisible by ten, for example 15, is passed to UpdateOrderProcess as
            // partial.
            UpdateOrderProcess(isCancel, Order.TRANSFER_STATUS_SC % 10 != 0, step);
            // The flow text is rebuilt from the process list after its stamps have been updated.
            Order.INV_TRANSFER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(Order.TRANSFER_ID, Order.INV_TRANSFER_OPERATION_FLOW, ProcessList, "INVTRANSFER");
        }
        private inv_transfer_status _process;
        private inv_transfer_status Process
        {
            get
            {
                // Recomputed on every read from the current header status, so the _process field
                // never acts as a cache.
                _process = ProcessList.FirstOrDefault(q => q.STATUS == Order.TRANSFER_STATUS_SC);

                if (null == _process)
                {
                    var ibProcess = new SysCodeSetting(SysCodeSetting.TRANSFER_STATUS, _unity);
                    var theDetail = ibProcess.GetDetail(Order.TRANSFER_STATUS_SC.ToString());
                    // When the header status is not a process step, the next code after it by
                    // SEQ_NO is used. That code must exist in ProcessList, or First throws.
                    var status = Convert.ToInt32(ibProcess.Details.OrderBy(n => n.SEQ_NO).First(n => n.SEQ_NO > theDetail.SEQ_NO).SYS_CODE);
                    _process = ProcessList.First(q => q.STATUS == status);
                }

                return _process;
            }
        }

        private inv_transfer_status _prevProcess;
        private inv_transfer_status PrevProcess
        {
            get
            {
                // Computed once and then cached, even if the header status changes later. It stays
                // null while the current step is New.
                if (null == _prevProcess && Process.STATUS != InvTransferStatus.New)
                {
                    _prevProcess = ProcessList.Last(q => q.SEQ_NO < Process.SEQ_NO);
                }
                return _prevProcess;
            }
        }
        /// <summary>
        /// 确认
        /// </summary>
        public List<SyncResult> Confirm()
        {
            var result = new List<SyncResult>();
            var step = InvTransferStatus.Confirmed;
            //转移确认
            CheckOrderExist();
            CheckFlow(step, false);
            CheckAfterFlag();

            CheckWavePickTaskDoing();

            // Only picks still in the New status are confirmed. If there are none, an empty result
            // is returned without any write.
            var pickListForCancel = PickInfos.Where(q => q.TRANSFER_ID == Order.TRANSFER_ID && q.TRANSFER_STATUS_SC == InvTransferStatus.New).ToList();
            if (pickListForCancel.Count == 0)
            {
                return result;
            }

            var pickList = pickListForCancel.GroupBy(n => n.LINE_ID);
            var lineIds = pickList.Select(n => n.Key).ToArray();
            // The confirmation edits these mapped copies, and they also feed the property-change
            // message at the end.
            var detailList = AutoMapperTool.Map<List<inv_transfer_detail>, List<inv_transfer_detail>>(Details.Where(q => lineIds.Contains(q.LINE_ID)).ToList());

            var _invTransRecord = _unity.Resolve<InvTransRecord>();
            var _locService = _unity.Resolve<ILocationService>();

            //目标扫描明细数据信息
            var inv_transs = new List<inv_trans>();
            var _dbType = _whModel.WH_DATABASE_TYPE.ToUpper();
            var sqlService = _unity.Resolve<IOutboundSql>(_dbType);

            // Only lines that are partly allocated, fully allocated or partly confirmed can be
            // confirmed.
            var _transStatus = new[] { InvTransferStatus.PartAllocated, InvTransferStatus.Allocated, InvTransferStatus.PartConfirmed };
            // The sum of all confirmed pick quantities; it is added to the header total in
            // UpdateOrder.
            var confirmQty = 0m;

            foreach (var pickGroup in pickList)
            {
                var lineId = pickGroup.Key;
                inv_transfer_detail detail = detailList.FirstOrDefault(n => n.LINE_ID == lineId);
                //获取明细表数据 add by 20191020
                if (null == detail)
                {
                    // Every pick line must have a matching detail.
                    throw new BusinessException(C.R("Inv_000150"));
                }
                //添加try catch 验证每一行计数是否正常

                try
                {
                    //验证当前物料状态
                    CheckDetailStatus(detail, _transStatus);

                    //验证当前明细分配数量
                    CheckDetailAllocatedQty(detail);

                    //验证物料分配状态
                    CheckDetailAllocatedStatus(detail);
                    var tempConfirmQty = 0m;

                    // Picks are grouped by source lot, so the target lot is looked up once for
                    // each lot.
                    foreach (var pickInfoGroup in pickGroup.GroupBy(s => s.LOT))
                    {
                        //批次号属性数据
                        var lot_att = _relatedData.GetLotAttr(pickInfoGroup.Key);

                        //获得目标批次属性
                        var toLot = GenerateToLot(detail, lot_att);

                        foreach (var pickInfo in pickInfoGroup)
                        {
                            // The target lot is stamped on the pick before the location check and
                            // the inventory write, because both read it.
                            pickInfo.TO_KEY_LOT = toLot.KEY_LOT;
                            pickInfo.TO_LOT = toLot.LOT;
                            _locService.LocValidateCheck(pickInfo.TO_LOC, LocStrategyOperationType.INV_TRANSFER, LocStrategyBusinessType.INV_TRANSFER, new LocStrategyData()
                            {
                                Qty = pickInfo.TRANSFER_QTY,
                                LpnId = pickInfo.TO_LPN_ID,
                                CaseId = pickInfo.TO_CASE_ID,
                                SkuId = pickInfo.SKU_ID,
                                OwnerId = pickInfo.OWNER_ID,
                                Loc = pickInfo.TO_LOC,
                                KeyLot = pickInfo.TO_KEY_LOT,
                                OrderId = pickInfo.TRANSFER_ID
                            });

                            // Writes the inventory movement for this pick's quantity, passing the
                            // source lot's inventory record.
                            _invTransRecord.ExecuteSpInventory(_unitofWork
                                , pickInfo, "inv_transfer_pick_detail"
                                , "Y"
                                , InvOperationType.TransferConfirm
                                , CommonMethod.GetDecValue(pickInfo.TRANSFER_QTY)
                                , updateSql: _isEnableUnitWorkWrap ? _unitOfWorkWrap?.ExecuteSql : _execSql
                                , invLot: _relatedData.GetInvLot(pickInfoGroup.Key)
                            );

                            // Adds a transaction record to inv_transs; all of them are saved
                            // together after the loop.
                            _invTransRecord.SaveTransferInvTrans(_unity, _unitofWork, pickInfo, toLot, 0, inv_transs);
                            //更新拣配明细状态数据
                            pickInfo.TRANSFER_STATUS_SC = InvTransferStatus.Confirmed;

                            //添加统计
                            tempConfirmQty += pickInfo.TRANSFER_QTY.Value;

                            _invFunction.SendInvTransferConfirmMessage(pickInfo, _unity);
                        }

                    }

                    // Confirmed 3 plus 5 now against 8 ordered gives Confirmed; 3 plus 4 gives
                    // PartConfirmed. A null TRANSFER_CONFIRM_QTY makes the sum null, which
                    // compares false, so the line becomes PartConfirmed and stays null after +=.
                    detail.TRANSFER_STATUS_SC = detail.TRANSFER_CONFIRM_QTY + tempConfirmQty >= detail.TRANSFER_QTY ? InvTransferStatus.Confirmed : InvTransferStatus.PartConfirmed;
                    detail.TRANSFER_CONFIRM_QTY += tempConfirmQty;
                    confirmQty += tempConfirmQty;
                    // The update must report exactly one affected row.
                    if (sqlService.InvTransferPickUpdateInvTransferDetail(detail, tempConfirmQty, (_isEnableUnitWorkWrap ? _unitOfWorkWrap?.ExecuteSql : _execSql)) != 1)
                    {
                        throw new BusinessException(C.R("Inv_000098"));
                    }

                }
                catch (Exception ex)
                {
                    LogEx.LogError(ex);
                    detail = AutoMapperTool.Map<inv_transfer_detail, inv_transfer_detail>(Details.FirstOrDefault(q => detail.LINE_ID == q.LINE_ID));
                    // Drops pending unit-of-work changes before the error leaves the method.
                    _unitofWork.Reset();
                    LogEx.LogError(ex);
                    throw new BusinessException(ex.Message);
                }
            }

            try
            {
                if (inv_transs.Any())
                {
                    // Notify is called only on the DbContext path, not when the wrapper inserts
                    // the rows.
                    if (_isEnableUnitWorkWrap)
                        inv_transs.ForEach(f =>
                        {
                            _unitOfWorkWrap.Insert(f);
                        });
                    else
                    {
                        _unitofWork.DataContext.inv_trans.AddRange(inv_transs);
                        _invTransRecord.Notify(_unity, inv_transs.ToArray());
                    }
                }

                // Header totals and status change only when the operation allows it (see
                // UpdateOrder).
                UpdateOrder(step, confirmQty); // 此方法可以更新状态

                var newStatus = _sysCode.GetDetailName(InvTransferStatus.Confirmed.ToString());

                _operationLogProcessor.UdfLog(new UdfOperationInfo
                {
                    BussnessId = Order.TRANSFER_ID,
                    OperationModule = OperationModule.TRANSFER,
                    OperationLog = "#" + newStatus + "#"
                });
                Commit();

                result.Add(new SyncResult() { IS_OK = "Y", DATA_ID = Order.TRANSFER_ID });

                //库存属性变更：当确认执行库存转移的时候，将目的（转移后）属性和源头的属性相比对，
                //              如果有变化，就进行批量广播，将变化后的属性推送出去更新界面显示。
                CommonMethod.SendInvChangeMessage(detailList.FindAll(d => d.FROM_SKU_PROPERTY != d.TO_SKU_PROPERTY).Select(d => d.SKU_ID).Distinct().ToList(), "InvTransfer", detailList.Select(d => (object)d).ToList());
            }
            catch (Exception ex)
            {
                // Any failure after the line loop is logged and rethrown with its message.
                LogEx.LogInfo(C.R("Inv_000211"));
                LogEx.LogError(ex);
                throw new BusinessException(ex.Message);
            }

            return result;
        }
        #endregion


        /// <summary>
        /// Returns the affected-row count of the last statement run. On Oracle the text is cut at
        /// ';' and each statement is run on its own; other databases get the whole text in one
        /// call.
        /// </summary>
        private int ExecuteSqlCommand(string sql)
        {
            int result = 0;
            if (_whModel.WH_DATABASE_TYPE.ToUpper() == ResolveName.ExecuteSql_Oracle)
            {
                List<string> sqlList = new List<string>();
                var split = sql.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();

                // Statements are regrouped in chunks of 500. For 1,201 statements the chunks are
                // 500, 500 and 201, and the short chunk ends the loop; for exactly 1,000, the
                // third pass finds none and breaks.
                if (split.Count > 500)
                {
                    for (var i = 0; ; i++)
                    {
                        var sqlItem = split.Skip(i * 500).Take(500).ToList();
                        if (sqlItem.Count == 0)
                        {
                            break;
                        }

                        sqlList.Add(String.Join(";", sqlItem.Select(s => CommonMethod.SpecStrMethod(s)).ToArray()));

                        if (sqlItem.Count < 500)
                        {
                            break;
                        }
                    }
                }
                else
                {
                    sqlList.Add(CommonMethod.SpecStrMethod(sql));
                }

                foreach (string sqliteSql in sqlList)
                {
                    // Each chunk is split again at ';' and run statement by statement.
                    foreach (var _sql in sqliteSql.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        result = _unitofWork.DataContext.Database.ExecuteSqlRaw(_sql);
                    }
                }
            }
            else
            {
                result = _unitofWork.DataContext.Database.ExecuteSqlRaw(sql); //执行存储过程更新状态
            }
            return result;
        }

        /// <summary>
        /// 转移目的库存批次保持不变
        /// </summary>
        /// <param name="detail"></param>
        /// <param name="lot"></param>
        /// <returns></returns>
        private lot_attribute GenerateToLot(inv_transfer_detail detail, lot_attribute lot)
        {
            // Works on a mapped clone, so the caller's detail keeps its TO_ values.
            var detailClone = CommonMethod.MapData<inv_transfer_detail, inv_transfer_detail>(detail, new inv_transfer_detail());

            #region 设置属性
            // A text attribute comes from the source lot only when both TO_ and FROM_ are blank.
            // If FROM_ is set but TO_ is blank, the target stays blank.
            detailClone.TO_LOT_ATTR01 = (String.IsNullOrEmpty(detail.TO_LOT_ATTR01) && String.IsNullOrEmpty(detail.FROM_LOT_ATTR01)) ? lot.LOT_ATTR01 : detail.TO_LOT_ATTR01;
            detailClone.TO_LOT_ATTR02 = (String.IsNullOrEmpty(detail.TO_LOT_ATTR02) && String.IsNullOrEmpty(detail.FROM_LOT_ATTR02)) ? lot.LOT_ATTR02 : detail.TO_LOT_ATTR02;
            detailClone.TO_LOT_ATTR03 = (String.IsNullOrEmpty(detail.TO_LOT_ATTR03) && String.IsNullOrEmpty(detail.FROM_LOT_ATTR03)) ? lot.LOT_ATTR03 : detail.TO_LOT_ATTR03;
            detailClone.TO_LOT_ATTR04 = (String.IsNullOrEmpty(detail.TO_LOT_ATTR04) && String.IsNullOrEmpty(detail.FROM_LOT_ATTR04)) ? lot.LOT_ATTR04 : detail.TO_LOT_ATTR04;
            detailClone.TO_LOT_ATTR05 = (String.IsNullOrEmpty(detail.TO_LOT_ATTR05) && String.IsNullOrEmpty(detail.FROM_LOT_ATTR05)) ? lot.LOT_ATTR05 : detail.TO_LOT_ATTR05;
            detailClone.TO_LOT_ATTR06 = (String.IsNullOrEmpty(detail.TO_LOT_ATTR06) && String.IsNullOrEmpty(detail.FROM_LOT_ATTR06)) ? lot.LOT_ATTR06 : detail.TO_LOT_ATTR06;
            detailClone.TO_LOT_ATTR07 = (String.IsNullOrEmpty(detail.TO_LOT_ATTR07) && String.IsNullOrEmpty(detail.FROM_LOT_ATTR07)) ? lot.LOT_ATTR07 : detail.TO_LOT_ATTR07;
            detailClone.TO_LOT_ATTR08 = (String.IsNullOrEmpty(detail.TO_LOT_ATTR08) && String.IsNullOrEmpty(detail.FROM_LOT_ATTR08)) ? lot.LOT_ATTR08 : detail.TO_LOT_ATTR08;
            detailClone.TO_LOT_ATTR09 = (String.IsNullOrEmpty(detail.TO_LOT_ATTR09) && String.IsNullOrEmpty(detail.FROM_LOT_ATTR09)) ? lot.LOT_ATTR09 : detail.TO_LOT_ATTR09;
            detailClone.TO_LOT_ATTR10 = (String.IsNullOrEmpty(detail.TO_LOT_ATTR10) && String.IsNullOrEmpty(detail.FROM_LOT_ATTR10)) ? lot.LOT_ATTR10 : detail.TO_LOT_ATTR10;
            detailClone.TO_LOT_ATTR11 = (String.IsNullOrEmpty(detail.TO_LOT_ATTR11) && String.IsNullOrEmpty(detail.FROM_LOT_ATTR11)) ? lot.LOT_ATTR11 : detail.TO_LOT_ATTR11;
            detailClone.TO_LOT_ATTR12 = (String.IsNullOrEmpty(detail.TO_LOT_ATTR12) && String.IsNullOrEmpty(detail.FROM_LOT_ATTR12)) ? lot.LOT_ATTR12 : detail.TO_LOT_ATTR12;
            detailClone.TO_LOT_ATTR13 = (String.IsNullOrEmpty(detail.TO_LOT_ATTR13) && String.IsNullOrEmpty(detail.FROM_LOT_ATTR13)) ? lot.LOT_ATTR13 : detail.TO_LOT_ATTR13;
            detailClone.TO_LOT_ATTR14 = (String.IsNullOrEmpty(detail.TO_LOT_ATTR14) && String.IsNullOrEmpty(detail.FROM_LOT_ATTR14)) ? lot.LOT_ATTR14 : detail.TO_LOT_ATTR14;
            detailClone.TO_LOT_ATTR15 = (String.IsNullOrEmpty(detail.TO_LOT_ATTR15) && String.IsNullOrEmpty(detail.FROM_LOT_ATTR15)) ? lot.LOT_ATTR15 : detail.TO_LOT_ATTR15;
            detailClone.TO_LOT_ATTR16 = (String.IsNullOrEmpty(detail.TO_LOT_ATTR16) && String.IsNullOrEmpty(detail.FROM_LOT_ATTR16)) ? lot.LOT_ATTR16 : detail.TO_LOT_ATTR16;
            detailClone.TO_LOT_ATTR17 = (String.IsNullOrEmpty(detail.TO_LOT_ATTR17) && String.IsNullOrEmpty(detail.FROM_LOT_ATTR17)) ? lot.LOT_ATTR17 : detail.TO_LOT_ATTR17;
            detailClone.TO_LOT_ATTR18 = (String.IsNullOrEmpty(detail.TO_LOT_ATTR18) && String.IsNullOrEmpty(detail.FROM_LOT_ATTR18)) ? lot.LOT_ATTR18 : detail.TO_LOT_ATTR18;
            detailClone.TO_LOT_ATTR19 = (String.IsNullOrEmpty(detail.TO_LOT_ATTR19) && String.IsNullOrEmpty(detail.FROM_LOT_ATTR19)) ? lot.LOT_ATTR19 : detail.TO_LOT_ATTR19;
            detailClone.TO_LOT_ATTR20 = (String.IsNullOrEmpty(detail.TO_LOT_ATTR20) && String.IsNullOrEmpty(detail.FROM_LOT_ATTR20)) ? lot.LOT_ATTR20 : detail.TO_LOT_ATTR20;
            detailClone.TO_LOT_ATTR21 = (String.IsNullOrEmpty(detail.TO_LOT_ATTR21) && String.IsNullOrEmpty(detail.FROM_LOT_ATTR21)) ? lot.LOT_ATTR21 : detail.TO_LOT_ATTR21;
            detailClone.TO_LOT_ATTR22 = (String.IsNullOrEmpty(detail.TO_LOT_ATTR22) && String.IsNullOrEmpty(detail.FROM_LOT_ATTR22)) ? lot.LOT_ATTR22 : detail.TO_LOT_ATTR22;
            detailClone.TO_LOT_ATTR23 = (String.IsNullOrEmpty(detail.TO_LOT_ATTR23) && String.IsNullOrEmpty(detail.FROM_LOT_ATTR23)) ? lot.LOT_ATTR23 : detail.TO_LOT_ATTR23;
            detailClone.TO_LOT_ATTR24 = (String.IsNullOrEmpty(detail.TO_LOT_ATTR24) && String.IsNullOrEmpty(detail.FROM_LOT_ATTR24)) ? lot.LOT_ATTR24 : detail.TO_LOT_ATTR24;
            detailClone.TO_LOT_ATTR25 = (String.IsNullOrEmpty(detail.TO_LOT_ATTR25) && String.IsNullOrEmpty(detail.FROM_LOT_ATTR25)) ? lot.LOT_ATTR25 : detail.TO_LOT_ATTR25;
            // A nullable attribute keeps the detail's TO_ value, even if null, whenever TO_ or
            // FROM_ has a value; otherwise it comes from the source lot.
            detailClone.TO_LOT_ATTR26 = (detail.TO_LOT_ATTR26.HasValue || detail.FROM_LOT_ATTR26.HasValue) ? detail.TO_LOT_ATTR26 : lot.LOT_ATTR26;
            detailClone.TO_LOT_ATTR27 = (detail.TO_LOT_ATTR27.HasValue || detail.FROM_LOT_ATTR27.HasValue) ? detail.TO_LOT_ATTR27 : lot.LOT_ATTR27;
            detailClone.TO_LOT_ATTR28 = (detail.TO_LOT_ATTR28.HasValue || detail.FROM_LOT_ATTR28.HasValue) ? detail.TO_LOT_ATTR28 : lot.LOT_ATTR28;
            detailClone.TO_LOT_ATTR29 = (detail.TO_LOT_ATTR29.HasValue || detail.FROM_LOT_ATTR29.HasValue) ? detail.TO_LOT_ATTR29 : lot.LOT_ATTR29;
            detailClone.TO_LOT_ATTR30 = (detail.TO_LOT_ATTR30.HasValue || detail.FROM_LOT_ATTR30.HasValue) ? detail.TO_LOT_ATTR30 : lot.LOT_ATTR30;
            detailClone.TO_FACTORY_CODE = String.IsNullOrEmpty(detail.TO_FACTORY_CODE) && String.IsNullOrEmpty(detail.FROM_FACTORY_CODE) ? lot.FACTORY_CODE : detail.TO_FACTORY_CODE;
            detailClone.TO_STORAGE_LOCATION = String.IsNullOrEmpty(detail.TO_STORAGE_LOCATION) && String.IsNullOrEmpty(detail.FROM_STORAGE_LOCATION) ? lot.STORAGE_LOCATION : detail.TO_STORAGE_LOCATION;
            detailClone.TO_EXTERNAL_LOT = String.IsNullOrEmpty(detail.TO_EXTERNAL_LOT) && String.IsNullOrEmpty(detail.FROM_EXTERNAL_LOT) ? lot.EXTERNAL_LOT : detail.TO_EXTERNAL_LOT;
            detailClone.TO_SKU_PROPERTY = String.IsNullOrEmpty(detail.TO_SKU_PROPERTY) && String.IsNullOrEmpty(detail.FROM_SKU_PROPERTY) ? lot.SKU_PROPERTY : detail.TO_SKU_PROPERTY;
            // DateTime.MinValue counts as unset, just like null.
            detailClone.TO_PRODUCE_DATE = (detail.TO_PRODUCE_DATE.HasValue && detail.TO_PRODUCE_DATE != DateTime.MinValue) || (detail.FROM_PRODUCE_DATE.HasValue && detail.FROM_PRODUCE_DATE != DateTime.MinValue) ? detail.TO_PRODUCE_DATE : lot.PRODUCE_DATE;
            detailClone.TO_EXPIRE_DATE = (detail.TO_EXPIRE_DATE.HasValue && detail.TO_EXPIRE_DATE != DateTime.MinValue) || (detail.FROM_EXPIRE_DATE.HasValue && detail.FROM_EXPIRE_DATE != DateTime.MinValue) ? detail.TO_EXPIRE_DATE : lot.EXPIRE_DATE;
            detailClone.TO_RECEIPT_DATE = (detail.TO_RECEIPT_DATE.HasValue && detail.TO_RECEIPT_DATE != DateTime.MinValue) || (detail.FROM_RECEIPT_DATE.HasValue && detail.FROM_RECEIPT_DATE != DateTime.MinValue) ? detail.TO_RECEIPT_DATE : lot.RECEIPT_DATE;
            // Here the plain PACK_ID is tested instead of a FROM_ field.
            detailClone.TO_PACK_ID = string.IsNullOrEmpty(detail.TO_PACK_ID) && string.IsNullOrEmpty(detail.PACK_ID) ? lot.PACK_ID : detail.TO_PACK_ID;
            detailClone.OWNER_ID = detail.OWNER_ID;
            detailClone.SKU_OWNER_ID = detail.SKU_OWNER_ID;
            detailClone.SKU_ID = detail.SKU_ID;
            // The source lot and key lot always come from the lot being transferred.
            detailClone.FROM_LOT = lot.LOT;
            detailClone.FROM_KEY_LOT = lot.KEY_LOT;
            #endregion

            var item = default(lot_attribute);

            // The lookup runs in a child container. A failure is logged, that child unit of work
            // is reset and null is returned.
            using (var container = UnityTool.GetCreateChildContainer(_whModel))
            {
                var childUnity = container.WorkContext as IWmsWorkContext;
                try
                {
                    item = CommonMethod.GetCheckLotAndKeyLot(detailClone, TransType.TR, "TO_", _whModel, childUnity, true, true, true);
                }
                catch (Exception ex)
                {

                    LogEx.LogError("获取批次号信息异常");
                    LogEx.LogError(ex);
                    childUnity.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>().Reset();
                }
            }

            return item;
        }



        private void UpdateOrder(int status, decimal confirmQty)
        {
            // Only runs when an operation is set and allows header updates. The confirmer and date
            // are stamped before the status is recomputed.
            if (_operation != null && _operation.IsUpdateOrder)
            {
                Order.TRANSFER_CONFIRM_BY = LoginUser.UserID;
                Order.TRANSFER_CONFIRM_DATE = DateTime.Now;

                // A null TOTAL_CONFIRM_QTY stays null after this addition.
                Order.TOTAL_CONFIRM_QTY += confirmQty;

                UpdateOrderStatus(status, false, isReloadDetail: true);
            }
        }

        private void UpdateOrderStatus(int step, bool isCancel, bool isReloadDetail = false, int status = 0)
        {
            // A fully confirmed total keeps step. Otherwise the status moves five below step, or
            // five above it on cancel: totals 100 against 60 confirmed with step 30 give 25. Null
            // totals compare false and so give the partial value.
            Order.TRANSFER_STATUS_SC = Order.TOTAL_TRANSFER_QTY <= Order.TOTAL_CONFIRM_QTY ? step : (isCancel ? step + 5 : step - 5);

            // Passes the new header status both as step and, through the remainder test, as the
            // partial flag.
            UpdateOrderProcess(isCancel, Order.TRANSFER_STATUS_SC % 10 != 0, Order.TRANSFER_STATUS_SC);

            //更新流程状态
            Order.INV_TRANSFER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(Order.TRANSFER_ID, Order.INV_TRANSFER_OPERATION_FLOW, ProcessList, "INVTRANSFER");
        }

        /// <summary>
        /// Walks every process row against the current step. Only rows that get changed are
        /// auto-filled.
        /// </summary>
        private void UpdateOrderProcess(bool isCancel, bool isPartStatus, int step)
        {
            foreach (var q in ProcessList)
            {
                // With a Closed header, only the Closed row is stamped, and its begin and end
                // times are the same.
                if (Order.TRANSFER_STATUS_SC.Equals(InvTransferStatus.Closed))
                {
                    if (q.STATUS != Order.TRANSFER_STATUS_SC)
                    {
                        continue;
                    }

                    q.EXECUTE_E_DATE = DateTime.Now;
                    q.EXECUTE_B_DATE = q.EXECUTE_E_DATE;
                    q.EXECUTE_BY = LoginUser.UserID;
                }
                else if (q.SEQ_NO > Process.SEQ_NO)
                {
                    // Rows after the current step are cleared; rows already blank are skipped.
                    if (!q.EXECUTE_E_DATE.HasValue && !q.EXECUTE_B_DATE.HasValue && String.IsNullOrEmpty(q.EXECUTE_BY))
                    {
                        continue;
                    }

                    q.EXECUTE_E_DATE = null;
                    q.EXECUTE_B_DATE = null;
                    q.EXECUTE_BY = null;
                }
                else if (q.SEQ_NO == Process.SEQ_NO && !isCancel)
                {
                    if (isPartStatus)
                    {
                        if (!q.EXECUTE_B_DATE.HasValue)
                        {
                            q.EXECUTE_B_DATE = DateTime.Now;
                        }
                        if (q.EXECUTE_E_DATE.HasValue)
                        {
                            q.EXECUTE_E_DATE = null;
                        }
                        q.EXECUTE_BY = LoginUser.UserID;
                    }
                    else
                    {
                        q.EXECUTE_E_DATE = DateTime.Now;
                        q.EXECUTE_B_DATE = q.EXECUTE_E_DATE;
                        q.EXECUTE_BY = LoginUser.UserID;
                    }
                }
                else
                {
                    // Earlier steps, and the current step during a cancel, are left as they are.
                    continue;
                }

                CommonMethod.AutoFillModelData(q, _unity);
            }
        }


        #region 与OMS交互接口

        /// <summary>
        /// 验证当前用户会话id是否已更改,同步到OMS
        /// (该方法包含更新WMS到OMS)
        /// </summary>
        /// <param name="maindata"></param>
        /// <param name="DetailList"></param>
        /// <param name="group"></param>
        private void SyncUpdateOMSStatus(IWmsWorkContext unity, inv_transfer maindata
            , List<inv_transfer_detail> DetailList, List<inv_transfer_pick_detail> pickDetailList
            , List<InvSumByOwnerSku> invByOwnerSkuList
            , string group, DTO_LOGIN_USER_INFO LoginUser, string userssid)
        {
            try
            {
                var messageType = 20;
                // The message type is 30 when the header is Confirmed, otherwise 20.
                if (maindata.TRANSFER_STATUS_SC == InvTransferStatus.Confirmed)
                {
                    messageType = 30;
                }
                var detailList = new List<TransferOrderDetailArgs>();
                var pickDetailListToSend = new List<TransferOrderPickDetailArgs>();
                var repo = unity.Resolve<CrudRepositoryBase>();
                var lots = pickDetailList.Select(s => s.TO_LOT);
                // Target lots of all picks are loaded in one query to fill the lot attributes
                // below.
                var lotList = repo.GetByQuery<lot_attribute>(x => lots.Contains(x.LOT));

                foreach (var detail in DetailList)
                {
                    var detailItem = new TransferOrderDetailArgs();
                    // A missing line id is sent as 0.
                    detailItem.LineId = detail.OMS_TRANSFER_LINE_ID ?? 0;
                    detailItem.OwnerId = detail.OWNER_ID;
                    detailItem.SkuId = detail.SKU_ID;
                    detailItem.TransferQty = detail.TRANSFER_CONFIRM_QTY ?? 0;
                    // Inventory figures are filled only when the summary has this owner and SKU;
                    // otherwise they keep their default values.
                    var invItem = invByOwnerSkuList.FirstOrDefault(f => f.OWNER_ID == detail.OWNER_ID && f.SKU_ID == detail.SKU_ID);
                    if (null != invItem)
                    {
                        detailItem.InvQty = invItem.INV_QTY;
                        detailItem.AvailableQty = invItem.AVAILABLE_QTY;
                        detailItem.UnAvailableQty = invItem.UNAVAILABLE_QTY;
                    }
                    detailList.Add(detailItem);

                    var pickList = pickDetailList.Where(p => p.LINE_ID == detail.LINE_ID).ToList();

                    if (null != pickList && pickList.Any())
                    {
                        foreach (var pick in pickList)
                        {
                            var lot = lotList.FirstOrDefault(o => o.LOT == pick.TO_LOT);
                            var pickItem = new TransferOrderPickDetailArgs();
                            pickItem.WhId = pick.WH_ID;
                            pickItem.Guid = pick.GUID;
                            pickItem.TransferOrderId = detail.OMS_TRANSFER_ID;
                            pickItem.LineId = detail.OMS_TRANSFER_LINE_ID ?? 0;
                            pickItem.WmsId = pick.TRANSFER_ID;
                            pickItem.WmsLineId = pick.LINE_ID;
                            pickItem.TransferStatusSc = pick.TRANSFER_STATUS_SC;
                            pickItem.OwnerId = pick.OWNER_ID;
                            pickItem.SkuId = pick.SKU_ID;
                            pickItem.SkuName = pick.SKU_NAME;
                            pickItem.TransferQty = pick.TRANSFER_QTY;
                            pickItem.PackId = pick.PACK_ID;
                            pickItem.UomId = pick.UOM_ID;
                            pickItem.EaUomId = pick.EA_UOM_ID;
                            pickItem.PackQty = pick.PACK_QTY;
                            pickItem.Lot = pick.LOT;
                            pickItem.KeyLot = pick.KEY_LOT;
                            pickItem.Loc = pick.LOC;
                            pickItem.LpnId = pick.LPN_ID;
                            pickItem.CaseId = pick.CASE_ID;
                            pickItem.ToLot = pick.TO_LOT;
                            pickItem.ToKeyLot = pick.TO_KEY_LOT;
                            pickItem.ToLoc = pick.TO_LOC;
                            pickItem.ToLpnId = pick.TO_LPN_ID;
                            pickItem.ToCaseId = pick.TO_CASE_ID;
                            pickItem.CreatedBy = pick.CREATED_BY;
                            pickItem.CreatedDate = pick.CREATED_DATE;
                            pickItem.UpdatedBy = pick.UPDATED_BY;
                            pickItem.UpdatedDate = pick.UPDATED_DATE;
                            pickItem.SkuOwnerId = pick.SKU_OWNER_ID;

                            pickItem.ToLotAttr01 = lot?.LOT_ATTR01;
                            pickItem.ToLotAttr02 = lot?.LOT_ATTR02;
                            pickItem.ToLotAttr03 = lot?.LOT_ATTR03;
                            pickItem.ToLotAttr04 = lot?.LOT_ATTR04;
                            pickItem.ToLotAttr05 = lot?.LOT_ATTR05;
                            pickItem.ToLotAttr06 = lot?.LOT_ATTR06;
                            pickItem.ToLotAttr07 = lot?.LOT_ATTR07;
                            pickItem.ToLotAttr08 = lot?.LOT_ATTR08;
                            pickItem.ToLotAttr09 = lot?.LOT_ATTR09;
                            pickItem.ToLotAttr10 = lot?.LOT_ATTR10;
                            pickItem.ToLotAttr11 = lot?.LOT_ATTR11;
                            pickItem.ToLotAttr12 = lot?.LOT_ATTR12;
                            pickItem.ToLotAttr13 = lot?.LOT_ATTR13;
                            pickItem.ToLotAttr14 = lot?.LOT_ATTR14;
                            pickItem.ToLotAttr15 = lot?.LOT_ATTR15;
                            pickItem.ToLotAttr16 = lot?.LOT_ATTR16;
                            pickItem.ToLotAttr17 = lot?.LOT_ATTR17;
                            pickItem.ToLotAttr18 = lot?.LOT_ATTR18;
                            pickItem.ToLotAttr19 = lot?.LOT_ATTR19;
                            pickItem.ToLotAttr20 = lot?.LOT_ATTR20;
                            pickItem.ToLotAttr21 = lot?.LOT_ATTR21;
                            pickItem.ToLotAttr22 = lot?.LOT_ATTR22;
                            pickItem.ToLotAttr23 = lot?.LOT_ATTR23;
                            pickItem.ToLotAttr24 = lot?.LOT_ATTR24;
                            pickItem.ToLotAttr25 = lot?.LOT_ATTR25;
                            pickItem.ToLotAttr26 = lot?.LOT_ATTR26;
                            pickItem.ToLotAttr27 = lot?.LOT_ATTR27;
                            pickItem.ToLotAttr28 = lot?.LOT_ATTR28;
                            pickItem.ToLotAttr29 = lot?.LOT_ATTR29;
                            pickItem.ToLotAttr30 = lot?.LOT_ATTR30;
                            pickItem.ToFactoryCode = lot?.FACTORY_CODE;
                            pickItem.ToStorageLocation = lot?.STORAGE_LOCATION;
                            pickItem.ToExternalLot = lot?.EXTERNAL_LOT;
                            pickItem.ToSkuProperty = lot?.SKU_PROPERTY;
                            // Missing lot dates are sent as 1900-01-01.
                            pickItem.ToProduceDate = lot?.PRODUCE_DATE ?? new DateTime(1900, 1, 1);
                            pickItem.ToExpireDate = lot?.EXPIRE_DATE ?? new DateTime(1900, 1, 1);

                            pickDetailListToSend.Add(pickItem);
                        }
                    }
                }

                // The request is a list read by position. Its fourth item is always the Confirmed
                // status text, whatever the message type.
                var requestList = new List<string>();
                requestList.Add("INVENTORY_TRANSFER");
                requestList.Add(messageType.ToString());
                requestList.Add(maindata.OMS_TRANSFER_ID);
                requestList.Add(InvTransferStatus.Confirmed.ToString());
                requestList.Add(LoginUser.UserID);
                requestList.Add(Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(detailList));
                requestList.Add(Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(pickDetailListToSend));
                // The message is stored as an event log entry under the given group and the
                // order's bill id.
                MessageTool.SaveEventLog(
                    "OMS"
                    , C.R("Inv_000119")
                    , Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(requestList)
                    , LoginUser
                    , userssid
                    , group: group
                    , billId: maindata.OMS_TRANSFER_ID
                );
            }
            catch (Exception ex) { LogEx.LogDebug(ex.Message); }
        }




        #endregion

        #region 批量操作及execSql优化实现方法



        /// <summary>
        /// 禁用自动提交 --属于批量处理的方式之一， 该方式会自动关闭execSql优化处理
        /// </summary>
        public void DisabledAutoCommit()
        {
            // Commit then writes only when called with forceCommit.
            _isAutoCommit = false;
        }

        /// <summary>
        /// 启用UnitOfWorkWrap来实现批量操作
        /// </summary>
        public void EnableUnitOfWorkWrap()
        {
            // Must be called before an operation; each call site checks the flag when it runs.
            _isEnableUnitWorkWrap = true;
        }

        /// <summary>
        /// 允许的话进行提交
        /// </summary>
        /// <param name="forceCommit">是否强制提交，默认为false,即受判断标识控制</param>
        protected virtual void Commit(bool forceCommit = false)
        {
            // The wrapper is always flushed into the unit of work first, even when the wrapper
            // path is disabled, and then the unit of work commits.
            if (_isAutoCommit || forceCommit)
            {
                _unitOfWorkWrap.OnlyCommitToUnitOfWork();
                _unitofWork.Commit(true);
            }
        }
        #endregion



        #region 公用--OMS接口方法
        public void Init(InvTransferDTO order, List<InvTransferDetailDTO> details)
        {
            // A blank header owner falls back to the first detail's owner. In that case an empty
            // detail list makes First throw.
            var ownerId = (String.IsNullOrEmpty(order.ownerId) ? details.First().ownerId : order.ownerId);

            // Blank mode, type and reason fall back to the fixed default codes written here.
            _orderDTO = new InvTransferEditDTO
            {
                OWNER_ID = ownerId,
                TRANSFER_STATUS_SC = InvTransferStatus.New.ToString(),
                TRANSFER_MODE_SC = String.IsNullOrEmpty(order.transferModeSc) ? "RFTransfer" : order.transferModeSc,
                TRANSFER_TYPE_SC = String.IsNullOrEmpty(order.transferTypeSc) ? "Normal" : order.transferTypeSc,
                TRANSFER_REASON_SC = String.IsNullOrEmpty(order.transferReasonSc) ? "Optimize" : order.transferReasonSc,
                EXTERNAL_TRANSFER_ID = order.externalTransferId,
                EXTERNAL_TRANSFER_ID2 = order.externalTransferId2,
                SERVICE_TYPE = order.serviceType,
                TRANSFER_DATE = System.DateTime.Now,
            };
            _orderDTO.SKU_OWNER_ID = _orderDTO.OWNER_ID;

            var index = 1;
            _detailDTOs = new List<InvTransferDetailEditDTO>();
            foreach (var detail in details)
            {
                #region  基于调拨订单数据获取其他必须数据
                // A detail without an owner inherits the header owner before it is validated.
                if (String.IsNullOrEmpty(detail.ownerId))
                {
                    detail.ownerId = ownerId;
                }

                //判断库存参数是否为空
                CheckReqired(detail);

                //检查库位信息
                CheckLoc(detail);

                // Only the first inventory record is used; an empty invList makes First throw.
                var invItem = detail.invList.First();
                #endregion

                //实际转移库存为当前实际
                if (invItem.USABLE_QTY <= 0) continue;

                var detailDto = new InvTransferDetailEditDTO();
                // The same inventory record is copied three times, into plain, FROM_ and TO_
                // fields. A given target lot then overrides the TO_ fields.
                SCM.WMS7.DTO.AutoMapper.Extend<InvTransferDetailEditDTO, InvQueryDTO>(detailDto, invItem);
                SCM.WMS7.DTO.AutoMapper.Extend<InvTransferDetailEditDTO, InvQueryDTO>(detailDto, invItem, "FROM_");
                SCM.WMS7.DTO.AutoMapper.Extend<InvTransferDetailEditDTO, InvQueryDTO>(detailDto, invItem, "TO_");
                if (null != detail.toSkuLot)
                {
                    SCM.WMS7.DTO.AutoMapper.Extend<InvTransferDetailEditDTO, LotAttributeDTO>(detailDto, detail.toSkuLot, "TO_");
                }

                if (null != detail.UDF)
                {
                    SCM.WMS7.DTO.AutoMapper.Extend<InvTransferDetailEditDTO, UDFSettingDTO>(detailDto, detail.UDF, "TRD_");
                }

                // The transfer quantity is the usable inventory quantity; the request's qty is
                // only checked to be positive.
                detailDto.TRANSFER_QTY = invItem.USABLE_QTY;
                detailDto.TRANSFER_ALLOCATED_QTY = 0;
                detailDto.TRANSFER_CONFIRM_QTY = 0;

                detailDto.PACK_QTY = detail.packQty;

                // Without a requested target location, TO_LOC keeps the value copied from
                // inventory.
                if (!string.IsNullOrEmpty(detail.toLoc))
                {
                    detailDto.TO_LOC = detail.toLoc;
                }
                detailDto.TO_CASE_ID = String.IsNullOrEmpty(detail.toCaseId) ? invItem.CASE_ID : detail.toCaseId;
                detailDto.TO_LPN_ID = String.IsNullOrEmpty(detail.toLpnId) ? invItem.LPN_ID : detail.toLpnId;
                // Takes whatever TRANSFER_ID the header DTO has at this point; Init never sets it.
                detailDto.TRANSFER_ID = _orderDTO.TRANSFER_ID;
                _detailDTOs.Add(detailDto);
                detailDto.LINE_ID = index++;
            }

            // A header UDF is applied only when SetUdf was called before Init.
            if (null != _udfSetting)
            {
                SCM.WMS7.DTO.AutoMapper.Extend<InvTransferEditDTO, UDFSettingDTO>(_orderDTO, _udfSetting, "TR_");
            }
        }

        /// <summary>
        /// 验证字段值是否传入
        /// </summary>
        /// <param name="detail"></param>
        /// <summary>
        /// 检查库位: 给出的目标库位必须存在
        /// </summary>
        private void CheckLoc(InvTransferDetailDTO detail)
        {
            // Only a non-empty target location is checked; it must exist in the location table.
            if (!string.IsNullOrEmpty(detail.toLoc) && _repo.GetByID<location>(detail.toLoc) == null)
            {
                throw new BusinessException("[" + detail.toLoc + "]" + C.R("Processor_DetailProcessor_000017"));
            }
        }

        private void CheckReqired(InvTransferDetailDTO detail)
        {
            if (String.IsNullOrEmpty(detail.ownerId))
            {
                throw new BusinessException(C.R("Processor_Inv_000004"));
            }

            if (String.IsNullOrEmpty(detail.skuId))
            {
                throw new BusinessException(C.R("Processor_Inv_000005"));
            }

            // Zero and negative quantities are rejected.
            if (detail.qty <= 0)
            {
                throw new BusinessException(C.R("Processor_Inv_000007"));
            }
        }

        private UDFSettingDTO _udfSetting;
        public void SetUdf(UDFSettingDTO udf)
        {
            _udfSetting = udf;
        }
        /// <summary>
        /// Used by Confirm to send a message for each confirmed pick.
        /// </summary>
        InvFunction _invFunction;

        private InvTransferEditDTO _orderDTO;
        /// <summary>
        /// Null until Init has run.
        /// </summary>
        public InvTransferEditDTO OrderDTO
        {
            get { return _orderDTO; }
        }

        private List<InvTransferDetailEditDTO> _detailDTOs;
        /// <summary>
        /// Null until Init has run; it holds only lines with positive usable quantity.
        /// </summary>
        public List<InvTransferDetailEditDTO> DetailDTOs
        {
            get { return _detailDTOs; }
        }

        #endregion

    }
}
