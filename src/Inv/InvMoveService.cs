/*
 * Holds the working state for one inventory move order, created with services resolved from the
 * work context. It supports manual allocation of stock to a move line. SetData must run first: it
 * sets the order and clears cached collections. After that, Details, PickDetails, Processes,
 * Process and PrevProcess lazily load rows keyed by the order's MOVE_ID and cache them until the
 * next SetData. ManualAllocate runs the status and quantity checks, then writes new pick rows,
 * inventory updates, the line, the order and log entries in a single database transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using Dapper;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extension;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.Exceptions;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Call;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Pda.Response;
using SCM.WMS7.DTO.Pda.Response.LowPrice;
using SCM.WMS7.DTO.Print.Outbound;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Outbound;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using static Quantum.FrameWorkCore.WebUI.C;
using StringHelper = SCM.WMS7.Service.Common.StringHelper;

namespace SCM.WMS7.Service.Inv
{

    public partial class InvMoveService : IInvMoveService
    {

        protected readonly IWmsWorkContext _unity;
        protected readonly CrudRepositoryBase _repo;
        protected readonly WMSUnitOfWork _unitofWork;
        /// <summary>
        /// The move order every member works on; only SetData assigns it, and the lazy loaders read
        /// its MOVE_ID, so they need it set first.
        /// </summary>
        private inv_move _order;
        private List<inv_move_detail> _details;
        private List<inv_move_pick_detail> _pickDetails;
        private List<inv_move_status> _allProcess;
        private inv_move_status _process;
        private inv_move_status _prevProcess;
        private readonly SysCodeSetting _sysCode;
        /// <summary>
        /// Status used to pick the current process row; comes from SetData, either the order's own
        /// status or an override.
        /// </summary>
        private int _orgStatus;
        private bool _isForward;
        private DTO_LOGIN_USER_INFO _user;
        private InvCommonMethod _invcommonMethod;
        private inv_move_detail _tempOrgDetail;
        private WHConfigQueryDTO _wh;
        private CacheOwnerInfo _cacheOwner;
        /// <summary>
        /// Returned through PickConfirmDetails, which substitutes an empty list while this is null.
        /// </summary>
        private List<inv_move_pick_detail> _pickConfirmDetails;
        private List<inv_move_pick_detail> _pickConfirmDetailStagings;
        /// <summary>
        /// Fills the model's common fields through the extension method, using this service's work
        /// context.
        /// </summary>
        public void AutoFillModelData<T>(T oraModel)
        {
            oraModel.AutoFillModelData(_unity);
        }

        
        private List<putaway_rule> _putawayRules;
        private List<putaway_rule_detail> _putawayRuleDetials;
        private List<putaway_rule_order_filter> _putawayRuleOrderFilters;
        private List<putaway_rule_paras_detail> _putawayRuleParasDetials;
        private List<putaway_rule_receiving_filter> _putawayRuleReceivingFilters;
        private List<putaway_rule_sku_filter> _putawayRuleSkuFilters;
        private List<putaway_strategy> _putawayStrantegys;
        private List<putaway_strategy_detail> _putawayStrantegyDetails;
        private List<putaway_strategy_sql> _putawayStrantegySqls;
        private Dictionary<string, string> _movePutawayRuleDic;
        private InvFunction _invFucntion;
        /// <summary>
        /// Stays null until SetSaveSerial sets it to "Y".
        /// </summary>
        private string _isSaveSerial;

        /// <summary>
        /// Collaborators are resolved once per service instance. _sysCode reads the MOVE_STATUS
        /// code table and turns status numbers into display names for error messages.
        /// </summary>
        public InvMoveService(IWmsWorkContext unity)
        {
            _unity = unity;
            _repo = unity.Resolve<CrudRepositoryBase>();
            _unitofWork = unity.Resolve<WMSUnitOfWork>();
            _sysCode = new SysCodeSetting(SysCodeSetting.MOVE_STATUS, unity);
            _invcommonMethod = unity.Resolve<InvCommonMethod>();
            _cacheOwner = unity.Resolve<CacheOwnerInfo>();
            _invFucntion = unity.Resolve<InvFunction>();
            _wh = CommonMethod.GetWh(unity);
            operationLog = unity.Resolve<IOperationLogProcessor>();
        }

        public void SetSaveSerial()
        {
            _isSaveSerial = "Y";
        }
        private List<inv_move_detail> _currentAdddetails;

        /// <summary>
        /// Loads every detail row of the current order on first read and caches it. SetDetails or
        /// SetData later replace or clear the cache.
        /// </summary>
        public List<inv_move_detail> Details
        {
            get
            {
                if (_details == null)
                {
                    _details =
                        _repo.GetByQuery<inv_move_detail>(
                            q =>q.MOVE_ID == _order.MOVE_ID);
                }
                return _details;
            }
        }

        /// <summary>
        /// Replaces the cached lines with a caller-supplied list. A later SetData clears it again.
        /// </summary>
        public void SetDetails(List<inv_move_detail> details)
        {
            _details = details;
        }
        private Dictionary<inv_move_detail, decimal> _detailDic;
        private bool _isModifylocstatus;
        private IOperationLogProcessor operationLog;
        private LocationOptions locationOptions;

        public void SetModifyLocStatus(bool isModifylocstatus)
        {
            this._isModifylocstatus = isModifylocstatus;
        }

        public void SetDetailQty(Dictionary<inv_move_detail, decimal> detailDic)
        {
            _detailDic = detailDic;
        }

        /// <summary>
        /// Leaves an empty dictionary rather than null, so code that reads _detailDic afterwards
        /// sees no entries instead of a null reference.
        /// </summary>
        public void CleanDetailQty()
        {
            _detailDic = new Dictionary<inv_move_detail, decimal>();
        }

        /// <summary>
        /// Loads all pick rows of the order on first read. SetAllocatePickDetails can preload a
        /// subset, and reads then return only that subset.
        /// </summary>
        public List<inv_move_pick_detail> PickDetails
        {
            get
            {
                if (this._pickDetails == null)
                {
                    this._pickDetails =_repo.GetByQuery<inv_move_pick_detail>(q => q.MOVE_ID == _order.MOVE_ID);
                        
                }
                return _pickDetails;
            }
        }

        /// <summary>
        /// Status-flow rows of the order, sorted by SEQ_NO ascending and cached. PrevProcess relies
        /// on this ordering.
        /// </summary>
        protected List<inv_move_status> Processes => _allProcess ?? (_allProcess = _repo
            .GetQueryableByQuery<inv_move_status>(q => q.ORDER_ID == _order.MOVE_ID).OrderBy(n=>n.SEQ_NO).ToList());

        /// <summary>
        /// Finds the flow row whose STATUS equals _orgStatus. If there is none, it looks up that
        /// status in the MOVE_STATUS code table and takes the code with the next higher SEQ_NO. For
        /// example, with code SEQ_NOs 10, 20 and 30 and a current status at 10, it uses the code at
        /// 20 and then needs a flow row with that status. Both First calls throw when nothing
        /// matches.
        /// </summary>
        protected inv_move_status Process
        {
            get
            {
                if (_process == null)
                {
                    _process = Processes.FirstOrDefault(q => q.STATUS == _orgStatus);
                    if (_process == null)
                    {
                        var moveStatusCode = new SysCodeSetting(SysCodeSetting.MOVE_STATUS, _unity);
                        var currentDetail = moveStatusCode.GetDetail(_orgStatus.ToString());
                        int nextStatus = Convert.ToInt32(moveStatusCode.Details.OrderBy(n => n.SEQ_NO)
                            .First(n => n.SEQ_NO > currentDetail.SEQ_NO).SYS_CODE);
                        _process = Processes.First(q => q.STATUS == nextStatus);
                    }
                }
                return _process;
            }
        }

        /// <summary>
        /// Null while the current step is New. Otherwise it is the last flow row with a lower
        /// SEQ_NO, which is the step just before Process because Processes is sorted ascending. A
        /// null result is not cached, so it is computed again on each read.
        /// </summary>
        protected inv_move_status PrevProcess
            => (_prevProcess = _prevProcess ??
                               (Process.STATUS == InvMoveStatus.New
                                   ? null
                                   : Processes.Last(q => q.SEQ_NO < Process.SEQ_NO)));

        public inv_move Order => _order;

        /// <summary>
        /// The login user is fetched once and reused for the rest of this instance's life.
        /// </summary>
        protected DTO_LOGIN_USER_INFO loginUser
        {
            get { return _user = _user ?? UserContext.GetLoginUser(); }
        }

        protected string UserSessionID
        {
            get { return UserContext.GetUserSessionID(); }
        }


        /// <summary>
        /// When unset, each read returns a fresh empty list, so items added to it are not kept.
        /// </summary>
        public List<inv_move_pick_detail> PickConfirmDetails
        {
            get
            {
                return _pickConfirmDetails ?? new List<inv_move_pick_detail>();
            }
        }

        public List<inv_move_pick_detail> PickConfirmDetailStagings
        {
            get
            {
                return _pickConfirmDetailStagings ?? new List<inv_move_pick_detail>();
            }
        }

        public void SetData(string moveid, int specstatus = 0)
        {
            SetData(_repo.GetByID<inv_move>(moveid),specstatus);
        }

        /// <summary>
        /// A specstatus of 0 means "use the order's own status"; a null order gives status 0. Any
        /// other value lets a caller evaluate the flow as if the order were in that status.
        /// </summary>
        public void SetData(inv_move order, int specstatus = 0)
        {
            _order = order;
            ResetProcess(specstatus == 0 ? _order?.MOVE_STATUS_SC ?? 0 : specstatus);
        }

        /// <summary>
        /// Clears the cached order-dependent collections so they reload for the new order.
        /// _pickConfirmDetailStagings and _detailDic are not touched here.
        /// </summary>
        private void ResetProcess(int orgStatus)
        {
            _orgStatus = orgStatus;
            _process = null;
            _prevProcess = null;
            _details = null;
            _pickDetails = null;
            _pickConfirmDetails = null;
            _allProcess = null;
        }

        /// <summary>
        /// If both lists are null or empty, it returns and leaves the current pick cache as it is.
        /// When GUIDs are given they take priority and lineIds are ignored. Either way, only rows
        /// of the current order are loaded.
        /// </summary>
        public void SetAllocatePickDetails(List<string> guids, List<decimal> lineIds)
        {
            if ((guids == null || !guids.Any()) && (lineIds == null || !lineIds.Any()))
                return;

            if ((guids == null || !guids.Any()))
            {
                SetAllocatePickDetails(_repo.GetByQuery<inv_move_pick_detail>(q => q.MOVE_ID == Order.MOVE_ID && lineIds.Contains(q.LINE_ID)));
            }
            else
            {
                SetAllocatePickDetails(_repo.GetByQuery<inv_move_pick_detail>(q => q.MOVE_ID == Order.MOVE_ID && guids.Contains(q.GUID)));
            }
        }

        public void SetAllocatePickDetails(List<inv_move_pick_detail> pickDetails)
        {
            _pickDetails = pickDetails;
        }

        /// <summary>
        /// Throws when no pick rows are in scope, whether that is the preloaded subset or every row
        /// of the order.
        /// </summary>
        private void CheckCancelAllocatePickDetails()
        {
            if (PickDetails == null || !PickDetails.Any())
            {
                throw new BusinessException(R("InvMoveService_00001"));
            }
        }
        protected void CheckExist()
        {
            if (_order == null)
                throw new BusinessException(R("AssetsManager_000018"));
        }

        /// <summary>
        /// Closed is rejected first, even if the caller lists it. An empty status list means only
        /// the Closed check applies. The second message lists the display names of the allowed
        /// statuses.
        /// </summary>
        public void CheckOrderStatus(params int[] status)
        {
            if (_order.MOVE_STATUS_SC.Equals(InvMoveStatus.Closed))
                throw new BusinessException(string.Format(R("Inv_000136"), _sysCode.GetDetailName(CommonStatus.Closed.ToString())));
            if (status.Length > 0 && !status.Contains(_order.MOVE_STATUS_SC))
                throw new BusinessException(string.Format(R("Inv_000140"), string.Join(",", status.Select(n => _sysCode.GetDetailName(n.ToString())))));
        }

        /// <summary>
        /// Same rules as CheckOrderStatus for one line, but it returns a failed SyncResult carrying
        /// the order and line id instead of throwing. This lets callers gather per-line errors.
        /// </summary>
        public SyncResult CheckDetailStatus(inv_move_detail detail, params int[] status)
        {
            if (detail.MOVE_STATUS_SC.Equals(InvMoveStatus.Closed))
                return new SyncResult() { IS_OK = "N", DATA_ID = _order.MOVE_ID, DATA_LINE_ID = detail.LINE_ID.ToString(), ERROR_MSG = string.Format(R("Inv_000141"), _sysCode.GetDetailName(CommonStatus.Closed.ToString()), detail.LINE_ID) };

            if (status.Length > 0 && !status.Contains(detail.MOVE_STATUS_SC))
                return new SyncResult() { IS_OK = "N", DATA_ID = _order.MOVE_ID, DATA_LINE_ID = detail.LINE_ID.ToString(), ERROR_MSG = string.Format(R("Inv_000142"), string.Join(",", status.Select(n => _sysCode.GetDetailName(n.ToString()))), detail.LINE_ID) };

            return new SyncResult() { IS_OK = "Y" };
        }

        /// <summary>
        /// Passes the target status and direction to InvCommonMethod.CheckInvMoveStatus for this
        /// order.
        /// </summary>
        private void CheckFlow(int flowStatus, bool IsForward = false)
        {
            _invcommonMethod.CheckInvMoveStatus(_unity, _order.MOVE_ID, flowStatus, IsForward);
        }

        #region 拣货确认操作
        /// <summary>
        /// 手动分配
        /// </summary>
        /// <returns></returns>
        public List<SyncResult> ManualAllocate(List<ShippingPickDetailQueryDTO> pickList, string moveid, string lineid)
        {
            // These collaborators are resolved per call rather than taken from the fields set in
            // the constructor.
            var result = new List<SyncResult>();
            var _invTransRecord = _unity.Resolve<InvTransRecord>();
            var _invCommonMethod = _unity.Resolve<InvCommonMethod>();
            var _invFunction = _unity.Resolve<InvFunction>();
            var logger = _unity.Resolve<IOperationLogProcessor>();
            var outCommonMethod = _unity.Resolve<OutboundCommonMethod>();
            var crudMove = _unity.Resolve<CrudRepository<inv_move>>();
            var crudDetail = _unity.Resolve<CrudRepository<inv_move_detail>>();
            var _wmsCrudRepository = _unity.Resolve<WMSCrudRepository>();
            var locationService = _unity.Resolve<ILocationService>();
            var whconfig = _unity.Resolve<WHConfigQueryDTO>();
            int flowStatus = InvMoveStatus.Allocated;
            // Allocation is allowed only from New, PartAllocated or PartConfirmed. The same set is
            // checked again at line level below.
            var  moveStatuses = new[] { InvMoveStatus.New, InvMoveStatus.PartAllocated, InvMoveStatus.PartConfirmed };
            // Order-level checks run before the transaction and throw directly; only failures
            // inside the transaction become a SyncResult.
            CheckExist();
            CheckOrderStatus(moveStatuses);
            CheckFlow(flowStatus, false);
            CheckMoveDetail();
            CheckWavePickTaskDoing();
            //手动分配时判断数量
            foreach (var pickDetail in pickList)
            {
                // Each requested quantity is checked on its own against available stock at its
                // lot, location, LPN and case, before anything is written.
                outCommonMethod.CheckQtyOverInvAvailableQty(_unity, pickDetail.ALLOCATED_QTY.GetValueOrDefault(), pickDetail.LOT, pickDetail.LOC, pickDetail.LPN_ID, pickDetail.CASE_ID, R("ALLOCATED_QTY"));
            }

            // lineid must parse as a decimal; a non-numeric value makes Convert.ToDecimal throw
            // here.
            var thisDetail = Details.FirstOrDefault(d => d.LINE_ID == Convert.ToDecimal(lineid));
            CheckMoveDetailCanManualAllocate(thisDetail);

            if (!moveStatuses.Contains(thisDetail.MOVE_STATUS_SC))
            {
                throw new BusinessException(R("Inv_000212"));
            }

            // oweQty is derived from the line's planned, allocated and confirmed quantities, and
            // the rows' total may not exceed it. For example, with oweQty 10 and picks of 4 and 7,
            // the total is 11 and the call throws with both numbers.
            decimal oweQty = CommonMethod.GetDecReduce(new decimal?[] { thisDetail.MOVE_QTY, thisDetail.MOVE_ALLOCATED_QTY, thisDetail.MOVE_CONFIRM_QTY });
            decimal allocateQty = pickList.Sum(p => p.ALLOCATED_QTY.GetValueOrDefault());
            if (oweQty < allocateQty)
            {
                throw new BusinessException(string.Format(R("Inv_000213"), oweQty, allocateQty));
            }
            // A snapshot of this move's pick rows still in New status, mapped to location-strategy
            // data. LocValidateCheck receives it as the existing task load. It is materialised
            // before the loop, so rows inserted by this call are not in it.
            var locStrategyDataList = _wmsCrudRepository.GetByQuery<inv_move_pick_detail>(q=>q.MOVE_ID== moveid && q.MOVE_STATUS_SC== InvMoveStatus.New, true, true)
                .Select(s => new LocStrategyData()
                {
                    Qty = s.MOVE_QTY,
                    LpnId = s.TO_LPN_ID,
                    CaseId = s.TO_CASE_ID,
                    SkuId = s.SKU_ID,
                    OwnerId = s.OWNER_ID,
                    Loc = s.TO_LOC,
                    KeyLot = s.KEY_LOT,
                    OrderId = s.MOVE_ID,
                }).ToList();
            // The transaction is opened on the unit of work's own DbContext so that repository
            // writes, the inventory procedure and the commits share it.
            using (IDbContextTransaction tran =
                ((DbContext)_unitofWork.DataContext).Database.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                try
                {
                    foreach (var pickDetail in pickList)
                    {
                        // Missing target case, LPN and location on the request default to the
                        // source values.
                        if (string.IsNullOrEmpty(pickDetail.TO_CASE_ID))
                        {
                            pickDetail.TO_CASE_ID = pickDetail.CASE_ID;
                        }

                        if (string.IsNullOrEmpty(pickDetail.TO_LPN_ID))
                        {
                            pickDetail.TO_LPN_ID = pickDetail.LPN_ID;
                        }
                        if (string.IsNullOrEmpty(pickDetail.TO_LOC))
                        {
                            pickDetail.TO_LOC = pickDetail.LOC;
                        }
                        //分配改变移库明细已分配数量
                        thisDetail.MOVE_ALLOCATED_QTY = CommonMethod.GetDecPlus(thisDetail.MOVE_ALLOCATED_QTY, pickDetail.ALLOCATED_QTY);
                        //改变移库明细状态
                        thisDetail.MOVE_STATUS_SC = _invCommonMethod.GetInvMoveDetailStatus(moveid, lineid, _unity,thisDetail);

                        // The pick row starts as a mapped copy of the move line; the fields set
                        // below then override identity, quantity, source and destination.
                        var move_pick_detail = WmsAutoMapper.Mapper.Map<inv_move_detail, inv_move_pick_detail>(thisDetail);
                        // Only for moves inside the warehouse (no DEST_WH_GID): if the source
                        // location, LPN and case all equal the line's destination, the row is
                        // rejected. GetRealString normalises each value before comparing. The
                        // throw lands in the catch below, so the writes already made are rolled
                        // back.
                        if (string.IsNullOrEmpty(_order.DEST_WH_GID) && pickDetail.LOC.GetRealString() == thisDetail.TO_LOC.GetRealString() && pickDetail.LPN_ID.GetRealString() == thisDetail.TO_LPN_ID.GetRealString() && pickDetail.CASE_ID.GetRealString() == thisDetail.TO_CASE_ID.GetRealString())
                        {
                            throw new BusinessException(R("InvMoveService_00002"));
                        }
                        move_pick_detail.GUID = CommonMethod.GenerateGUID();
                        move_pick_detail.MOVE_ID = _order.MOVE_ID;
                        move_pick_detail.MOVE_STATUS_SC = InvMoveStatus.New;
                        move_pick_detail.MOVE_QTY = pickDetail.ALLOCATED_QTY;
                        move_pick_detail.LOC = pickDetail.LOC;
                        move_pick_detail.LPN_ID = pickDetail.LPN_ID;
                        move_pick_detail.CASE_ID = pickDetail.CASE_ID;
                        move_pick_detail.LOT = pickDetail.LOT;
                        move_pick_detail.KEY_LOT = pickDetail.KEY_LOT;
                        move_pick_detail.TO_LOC = thisDetail.TO_LOC;

                        //目的地为空则贴原来的
                        if (StringHelper.IsEmpty(thisDetail.TO_LPN_ID))
                        {
                            move_pick_detail.TO_LPN_ID = pickDetail.LPN_ID;
                        }

                        if (StringHelper.IsEmpty(thisDetail.TO_CASE_ID))
                        {
                            move_pick_detail.TO_CASE_ID = pickDetail.CASE_ID;
                        }

                        move_pick_detail.IS_CREATE_DEVICE_TASK = _order.IS_GENERATE_DEVICE_TASK;
                        move_pick_detail.ConvertNULL(true);
                        move_pick_detail.AutoFillModelData(_unity);
                        // Location strategy validation of the destination applies only to moves
                        // within the same warehouse.
                        if (string.IsNullOrEmpty(_order.DEST_WH_GID))
                        {
                            locationService.LocValidateCheck(move_pick_detail.TO_LOC, LocStrategyOperationType.Where,
                       LocStrategyBusinessType.MoveTask, new LocStrategyData()
                       {
                           Qty = move_pick_detail.MOVE_QTY,
                           LpnId = move_pick_detail.TO_LPN_ID,
                           CaseId = move_pick_detail.TO_CASE_ID,
                           SkuId = move_pick_detail.SKU_ID,
                           OwnerId = move_pick_detail.OWNER_ID,
                           Loc = move_pick_detail.TO_LOC,
                           KeyLot = move_pick_detail.KEY_LOT,
                           OrderId = move_pick_detail.MOVE_ID,
                       }, locStrategyDataList);
                        }
                        _wmsCrudRepository.Insert(move_pick_detail);

                        // Applies the allocation to inventory through the stored-procedure helper,
                        // using the MoveAllocate operation type and this row's quantity.
                        _invTransRecord.ExecuteSpInventory(_unitofWork, move_pick_detail, "inv_move_pick_detail", "N", InvOperationType.MoveAllocate, Convert.ToDecimal(pickDetail.ALLOCATED_QTY));

                        // One success log entry is written per inserted pick row.
                        logger.Log(new OperationInfo
                        {
                            BussnessId = _order.MOVE_ID,
                            Operation = Operation.Allocation,
                            OperationModule = OperationModule.MOVE,
                            Status = OperationStatus.Success
                        });
                    }
                    
                    
                    // The line is saved once, after the loop, with the allocated quantity and
                    // status built up across all rows.
                    crudDetail.Update(thisDetail);

                    // Moves the order toward Allocated in the forward direction, matching the flow
                    // check done earlier.
                    UpdateOrderStatus(flowStatus, false);

                    _order.MOVE_ASSIGN_BY = this.loginUser.UserID;
                    _order.MOVE_ASSIGN_DATE = System.DateTime.Now;
                    crudMove.Update(_order);

                    // The unit of work is committed first, then the database transaction.
                    _unitofWork.Commit();
                    tran.Commit();
                    result.Add(new SyncResult() { IS_OK = "Y" });
                }
                catch (Exception er)
                {
                    // Any failure rolls back and resets the unit of work. A rollback error is only
                    // logged, so the original error message is still returned.
                    try
                    {
                        tran.Rollback();
                        _unitofWork.Reset();
                    }
                    catch (Exception rx)
                    {
                        rx.Message.LogDebug();
                    }
                  
                    // The error is returned as a SyncResult with IS_OK "N" rather than thrown to
                    // the caller.
                    result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = er.Message });
                }
            }
            // The result always holds exactly one entry, either success or the error from the
            // transaction.
            return result;
        }
        #endregion
    }


}
