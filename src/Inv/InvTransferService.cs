/*
 * Reverses, closes or deletes one stock transfer order: SetData loads the order and drops every
 * cached list, and the lazy properties then read the order's lines, pick rows and status-flow rows
 * on first use. Each public operation first calls CheckExist and a status check, then changes rows
 * through the shared unit of work or a database transaction opened on its context. CancelToClosed
 * and CancelToDelete unwind the order step by step: a confirmed order is unconfirmed first, and an
 * allocated order is then released. SetData must be called before any operation, because every
 * operation reads _order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Transactions;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonMethod;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.FileCommon;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.Cache.DTO;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Proc;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Owner;
using SCM.WMS7.Service.Attachment;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.Inv
{
    public partial class InvTransferService : BaseService, IInvTransferService
    {
        protected readonly IWmsWorkContext _unity;
        protected readonly CrudRepositoryBase _repo;
        protected readonly UnitOfWork<scmwmsContext> _unitofWork;
        protected inv_transfer _order;
        private List<inv_transfer_detail> _details;
        private List<inv_transfer_pick_detail> _pickDetails;
        private List<inv_transfer_status> _allProcess;
        private inv_transfer_status _process;
        /// <summary>
        /// When false, CheckFlow does nothing, and CheckOrderStatus and CheckDetailStatus stop
        /// testing the allowed-status list, but they still reject a Closed order or line.
        /// </summary>
        private bool _isCheckFlowStatus = true;
        private inv_transfer_status _prevProcess;
        private readonly SysCodeSetting _sysCode;
        /// <summary>
        /// The status that Process starts its lookup from; set only by ResetProcess, from either
        /// the order's own status or the override passed to SetData.
        /// </summary>
        private int _orgStatus = 0;
        private bool _isForward = false;
        public bool _IsClearFrom = false;
        private DTO_LOGIN_USER_INFO _user;
        private InvCommonMethod _invcommonMethod;
        private inv_transfer_detail _tempOrgDetail;
        private WHConfigQueryDTO _wh;
        private const string ORACLE_TRANS_FORMAT = @"begin {0}; end;";
        private Dictionary<inv_transfer_detail, decimal> _detailDic;
        private IOperationLogProcessor _operationLogProcessor;

        #region 属性

        /// <summary>
        /// Loaded on first read for the current _order.TRANSFER_ID and reused until ResetProcess,
        /// SetDetails or CancelAllocateMian clears it.
        /// </summary>
        protected List<inv_transfer_detail> Details
        {
            get
            {
                if (_details == null)
                {
                    _details = _repo.GetByQuery<inv_transfer_detail>(q => q.TRANSFER_ID == _order.TRANSFER_ID, true);
                }
                return _details;
            }
        }

        /// <summary>
        /// Replaces the cached lines so later steps work on the caller's objects; passing null
        /// makes the next read of Details reload them from the repository.
        /// </summary>
        public void SetDetails(List<inv_transfer_detail> details)
        {
            _details = details;
        }

        public void SetPickDetails(List<inv_transfer_pick_detail> pickDetails)
        {
            _pickDetails = pickDetails;
        }

        public List<inv_transfer_pick_detail> PickDetails
        {
            get
            {
                if (_pickDetails == null)
                {
                    _pickDetails = _repo.GetByQuery<inv_transfer_pick_detail>(q => q.TRANSFER_ID == _order.TRANSFER_ID, true);
                }
                return _pickDetails;
            }
        }

        /// <summary>
        /// Sorted by SEQ_NO, and Process and PrevProcess rely on that order to find the current and
        /// previous flow steps.
        /// </summary>
        protected List<inv_transfer_status> Processes
        {
            get
            {
                if (_allProcess == null)
                {
                    _allProcess = _repo.GetQueryableByQuery<inv_transfer_status>(q => q.ORDER_ID == _order.TRANSFER_ID).OrderBy(n => n.SEQ_NO).ToList();
                }
                return _allProcess;
            }
        }

        /// <summary>
        /// Returns the flow row whose STATUS equals _orgStatus. If the order has no such row, the
        /// status code table is searched for the first code whose SEQ_NO is greater than
        /// _orgStatus's, and that code's flow row is returned. For example, if _orgStatus has
        /// SEQ_NO 2 and no flow row, the code with the next higher SEQ_NO (say 3) is used. First
        /// throws when no such code or row exists.
        /// </summary>
        protected inv_transfer_status Process
        {
            get
            {
                if (_process == null)
                {
                    _process = Processes.FirstOrDefault(q => q.STATUS == _orgStatus);
                    if (_process == null)
                    {
                        var transferStatusCode = new SysCodeSetting(SysCodeSetting.TRANSFER_STATUS, _unity);
                        var orgCode = transferStatusCode.GetDetail(_orgStatus.ToString());
                        var status = Convert.ToInt32(transferStatusCode.Details.OrderBy(n => n.SEQ_NO).First(n => n.SEQ_NO > orgCode.SEQ_NO).SYS_CODE);
                        _process = Processes.First(q => q.STATUS == status);
                    }
                }
                return _process;
            }
        }

        /// <summary>
        /// Returns the flow row just before Process in SEQ_NO order, and null while Process is at
        /// New; Last throws when no earlier row exists.
        /// </summary>
        protected inv_transfer_status PrevProcess
        {
            get
            {
                if (_prevProcess == null&&Process.STATUS!=InvTransferStatus.New)
                {
                    _prevProcess = Processes.Last(q => q.SEQ_NO < Process.SEQ_NO);
                }
                return _prevProcess;
            }
        }

        protected DTO_LOGIN_USER_INFO loginUser
        {
            get
            {
                if (_user == null)
                {
                    _user = UserContext.GetLoginUser();
                }
                return _user;
            }
        }

        protected string UserSessionID
        {
            get
            {
                return UserContext.GetUserSessionID();
            }
        }

        #endregion 属性

        /// <summary>
        /// Loads the header by id; an id with no row leaves _order null and the start status 0, so
        /// the next operation fails in CheckExist.
        /// </summary>
        public void SetData(string transferId,int specstatus=0)
        {
            SetData(_repo.GetByID<inv_transfer>(transferId), specstatus);
        }

        /// <summary>
        /// A specstatus of 0 means the order's own TRANSFER_STATUS_SC is the start status; any
        /// other value overrides it for the Process lookup.
        /// </summary>
        public void SetData(inv_transfer order,int specstatus=0)
        {
            this._order = order;
            ResetProcess(
                specstatus == 0
                ? (_order != null ? _order.TRANSFER_STATUS_SC : 0)
                : specstatus
            );
        }

        /// <summary>
        /// 重置单据状态，此方法执行后会影响所有类型的Status属性
        /// </summary>
        /// <param name="orgStatus"></param>
        private void ResetProcess(int orgStatus)
        {
            // The cached lists are cleared along with the status rows, so the next read of
            // Details, PickDetails or Processes reloads for whatever _order now holds.
            this._orgStatus = orgStatus;
            this._process = null;
            this._allProcess = null;
            this._prevProcess = null;
            this._details = null;
            this._pickDetails = null;
        }

        /// <summary>
        /// Reverses every confirmed pick row. Each quantity is multiplied by flag (-1), and that
        /// negated value goes to the inventory procedure, the transaction record and the line
        /// totals, so the stock movement runs backwards. Each pick returns to New with its target
        /// lot cleared, and the line and order statuses are then recalculated.
        /// </summary>
        public void CancelConfirm()
        {
            var flag = -1;
            var status = InvTransferStatus.Confirmed;
            CheckExist();
            _invcommonMethod = _unity.Resolve<InvCommonMethod>();
            CheckOrderStatus(InvTransferStatus.PartConfirmed, InvTransferStatus.Confirmed);
            CheckInventoryNoChange();
            var confirmPickDetails = PickDetails.Where(n => n.TRANSFER_STATUS_SC == InvTransferStatus.Confirmed);
            var group = confirmPickDetails.GroupBy(n => n.LINE_ID);
            // Both the source and the target lots of every confirmed pick are gathered so that
            // their attributes come back in one query; First below throws if a lot has no
            // attribute row.
            List<string> lots = new List<string>();
            //批量取LOT,减少数据库访问次数
            foreach (var detail in confirmPickDetails)
            {
                lots.Add(detail.LOT);
                lots.Add(detail.TO_LOT);
            }
            //批量获取LOT信息
            var lot_attributes = _repo.GetByQuery<lot_attribute>(n => lots.Contains(n.LOT), true);
            var invTransRecord = _unity.Resolve<InvTransRecord>();
            foreach (var rs in group)
            {
                var detail = Details.First(n => n.LINE_ID == rs.Key);
                foreach (var pick in rs)
                {
                    var lot_attribute_org = lot_attributes.First(n => n.LOT == pick.LOT);
                    var lot_attribute_to = lot_attributes.First(n => n.LOT == pick.TO_LOT);
                    SP_INVENTORY_EXECUTE assign = new SP_INVENTORY_EXECUTE();
                    // The negated value stays on the pick entity, so later reads of TRANSFER_QTY
                    // on this object in the same call see the sign-flipped quantity.
                    pick.TRANSFER_QTY = pick.TRANSFER_QTY * flag;

                    // ischeckinv "N" leaves the inventory change inside the current unit of
                    // work, so it is committed together with the line updates.
                    invTransRecord.ExecuteSpInventory(_unitofWork, pick, "inv_transfer_pick_detail", ischeckinv: "N", operationtype: InvOperationType.TransferConfirm, pqty: pick.TRANSFER_QTY.GetValueOrDefault());

                    invTransRecord.SaveTransferInvTrans(_unity, _unitofWork, pick, lot_attribute_org,pick.TRANSFER_QTY.GetValueOrDefault());
                    detail.TRANSFER_ALLOCATED_QTY = detail.TRANSFER_ALLOCATED_QTY + pick.TRANSFER_QTY;
                    detail.TRANSFER_CONFIRM_QTY = detail.TRANSFER_CONFIRM_QTY - pick.TRANSFER_QTY;
                    pick.TRANSFER_STATUS_SC = InvTransferStatus.New;
                    pick.TO_KEY_LOT = null;
                    pick.TO_LOT = null;

                }
                // The status is judged over all pick rows of the order, not only this line's. It
                // becomes Allocated only when every pick is New, for example after all confirmed
                // picks were reversed, and PartAllocated otherwise.
                var g = PickDetails.GroupBy(gb => gb.TRANSFER_STATUS_SC);
                detail.TRANSFER_STATUS_SC = g.Any() && g.Count() == 1 && g.First().Key == InvTransferStatus.New
                                        ? InvTransferStatus.Allocated
                                        : InvTransferStatus.PartAllocated;
                // Committing after each line saves that line's changes before the next group is
                // processed.
                _unitofWork.Commit(false);
            }
            _unitofWork.Commit(false);
            _order.TRANSFER_CONFIRM_BY = null;
            _order.TRANSFER_CONFIRM_DATE = null;
            UpdateOrderStatus(status, false,false,0);


            // The log text has the form "#取消#<status name>#"; the name comes from the
            // TransferStatus code dictionary, and the numeric code is used when the dictionary has
            // no entry.
            var statusCacheDictionary = CommonMethod.GetSysCodeDictonary("TransferStatus", _unity);  //库存转换订单状态

            _operationLogProcessor.UdfLog(new UdfOperationInfo()
            {
                BussnessId = _order.TRANSFER_ID,
                OperationModule = OperationModule.TRANSFER,
                OperationLog = string.Format("#{0}#{1}#", "取消",
                 statusCacheDictionary.ContainsKey(status.ToString()) ? statusCacheDictionary[status.ToString()] : status.ToString()
                 )
            });
            _unitofWork.Commit(false);
        }

        /// <summary>
        /// Allowed only from PartAllocated or Allocated, after the flow check and the TR_UDF10 flag
        /// check. The release runs in a database transaction; on failure it is rolled back and the
        /// error is only logged, not rethrown, so the caller sees no exception.
        /// </summary>
        public void CancelAllocate()
        {
            var status = InvTransferStatus.Allocated;
            CheckExist();
            CheckOrderStatus(InvTransferStatus.PartAllocated, status);
            CheckFlow(status, true);
            CheckAfterFlag();
            //释放库存
            using (var t = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    CancelAllocateMian();//取消分配
                    t.Commit();
                }
                catch (Exception ex)
                {
                    //做取消操作
                    try
                    {
                        t.Rollback();
                    }
                    catch (Exception ex1)
                    {
                        // A failed rollback is logged at debug level so that the original error is
                        // still logged just below.
                        LogEx.LogDebug(ex1.Message);
                    }
                    //记录错误日志
                    LogEx.LogInfo(C.R("取消分配失败") + ex.Message);
                }
            }
        }

        /// <summary>
        /// 取消分配: the order's allocated picks are released (stock given back, picks deleted,
        /// line and order statuses reset) by InvTransferServiceNew.CancelAllocate on this same
        /// order; the cached lines and picks are read again afterwards.
        /// </summary>
        private void CancelAllocateMian()
        {
            var transferService = _unity.Resolve<InvTransferServiceNew>();
            transferService.Init(_order);
            transferService.CancelAllocate();
            _details = null;
            _pickDetails = null;
        }

        /// <summary>
        /// Only a New order can be closed: every pick row, line and the header are set to Closed,
        /// the close is logged, and everything is saved in one commit.
        /// </summary>
        public void Closed()
        {
            CheckExist();
            CheckOrderStatus(InvTransferStatus.New);
            //关闭头档   关闭行档  关闭执行档
            if (PickDetails.Any())
            {
                PickDetails.ForEach(f =>
                {
                    f.TRANSFER_STATUS_SC = InvTransferStatus.Closed;
                    _repo.Update(f);
                });
            }
            if (Details.Any())
            {
                Details.ForEach(f =>
                {
                    f.TRANSFER_STATUS_SC = InvTransferStatus.Closed;
                    _repo.Update(f);
                });
            }
            _order.TRANSFER_STATUS_SC = InvTransferStatus.Closed;
            _repo.Update(_order);
            _operationLogProcessor.Log(new OperationInfo()
            {
                BussnessId = _order.TRANSFER_ID,
                OperationModule = OperationModule.TRANSFER,
                Operation = Operation.Close
            });
            _unitofWork.Commit(true);
        }

        /// <summary>
        /// Unwinds in order: a Confirmed order is unconfirmed first, and if its status is then
        /// Allocated, the allocation is released before Closed runs. All of this runs in one
        /// database transaction that is rolled back on any error.
        /// </summary>
        public void CancelToClosed()
        {
            CheckExist();
            using (var t = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    if (_order.TRANSFER_STATUS_SC == InvTransferStatus.Confirmed)
                    {
                        CancelConfirm();
                    }
                    if (_order.TRANSFER_STATUS_SC == InvTransferStatus.Allocated)
                    {
                        CancelAllocateMian();
                    }
                    Closed();
                    t.Commit();
                }
                catch (Exception ex)
                {
                    //做取消操作
                    try
                    {
                        t.Rollback();
                    }
                    catch (Exception ex1)
                    {
                        LogEx.LogDebug(ex1.Message);
                    }
                    //记录错误日志
                    LogEx.LogInfo(C.R("取消分配失败") + ex.Message);
                    // Unlike CancelAllocate, the error is passed back to the caller after the
                    // rollback and log.
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Runs the same unwinding as CancelToClosed and then removes the order's line rows with
        /// raw SQL; isDelMain also removes the status-flow rows and the header. Errors are rolled
        /// back and logged but not rethrown.
        /// </summary>
        public void CancelToDelete(bool isDelMain=true)
        {
            CheckExist();
            using (var t = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    if (_order.TRANSFER_STATUS_SC == InvTransferStatus.Confirmed)
                    {
                        CancelConfirm();
                    }
                    if (_order.TRANSFER_STATUS_SC == InvTransferStatus.Allocated)
                    {
                        CancelAllocateMian();
                    }
                    //删除明细
                    _unitofWork.DataContext.Database.ExecuteSqlRaw("DELETE FROM INV_OTRANSFER_DETAIL WHERE TRANSFER_ID = {0}", _order.TRANSFER_ID);
                    if (isDelMain)
                    {
                        _unitofWork.DataContext.Database.ExecuteSqlRaw("DELETE FROM INV_OTRANSFER_STATUS WHERE ORDER_ID = {0}", _order.TRANSFER_ID);
                        _unitofWork.DataContext.Database.ExecuteSqlRaw("DELETE FROM INV_OTRANSFER WHERE TRANSFER_ID = {0}", _order.TRANSFER_ID);
                    }
                    t.Commit();
                }
                catch (Exception ex)
                {
                    //做取消操作
                    try
                    {
                        t.Rollback();
                    }
                    catch (Exception ex1)
                    {
                        LogEx.LogDebug(ex1.Message);
                    }
                    //记录错误日志
                    LogEx.LogInfo(C.R("取消分配失败") + ex.Message);
                }
            }
        }

        /// <summary>
        /// Every public operation calls this guard before it touches _order, so a missing order
        /// fails here with a business error and not with a null reference.
        /// </summary>
        protected void CheckExist()
        {
            if (_order == null)
            {
                throw new BusinessException(C.R("AssetsManager_000018"));
            }
        }

        /// <summary>
        /// A one-way switch for this instance: nothing here turns flow checking back on.
        /// </summary>
        public void IsNotCheckFlowStatus()
        {
            _isCheckFlowStatus = false;
        }

        /// <summary>
        /// Passes the order id, the target status and the direction to
        /// InvCommonMethod.CheckInvTransferStatus; it is skipped entirely while flow checking is
        /// off.
        /// </summary>
        private void CheckFlow(int flowStatus, bool IsForward = false)
        {
            if (!_isCheckFlowStatus)
            {
                return;
            }
            _invcommonMethod.CheckInvTransferStatus(_unity, _order.TRANSFER_ID, flowStatus, IsForward);
        }

        /// <summary>
        /// An order whose TR_UDF10 holds the Confirmed code as text cannot have its allocation
        /// cancelled.
        /// </summary>
        private void CheckAfterFlag()
        {
            if (InvTransferStatus.Confirmed.ToString().Equals(_order.TR_UDF10))
            {
                throw new BusinessException(C.R("InvTransferService_00001"));
            }
        }

        /// <summary>
        /// A Closed order is always rejected, even with flow checking off. Otherwise, when statuses
        /// are given and flow checking is on, the order's status must be one of them, and the error
        /// lists their display names. An empty list accepts any status that is not Closed.
        /// </summary>
        public void CheckOrderStatus(params int[] status)
        {
            if (_order.TRANSFER_STATUS_SC.Equals(InvTransferStatus.Closed))
            {
                throw new BusinessException(string.Format(C.R("Inv_000136"), _sysCode.GetDetailName(CommonStatus.Closed.ToString())));
            }
            if (_isCheckFlowStatus && status.Length > 0 && !status.Contains(_order.TRANSFER_STATUS_SC))
            {
                throw new BusinessException(string.Format(C.R("Inv_000140"), string.Join(",", status.Select(n => _sysCode.GetDetailName(n.ToString())))));
            }
        }

        /// <summary>
        /// Applies the same rules as CheckOrderStatus to one line, but returns a SyncResult with
        /// IS_OK "N" and a message naming the line instead of throwing; a passing line gets IS_OK
        /// "Y".
        /// </summary>
        public SyncResult CheckDetailStatus(inv_transfer_detail detail, int[] status)
        {
            if (detail.TRANSFER_STATUS_SC.Equals(InvTransferStatus.Closed))
            {
                return new SyncResult()
                {
                    IS_OK = "N",
                    DATA_ID = _order.TRANSFER_ID,
                    DATA_LINE_ID = detail.LINE_ID.ToString(),
                    ERROR_MSG = string.Format(C.R("Inv_000141"), _sysCode.GetDetailName(CommonStatus.Closed.ToString()), detail.LINE_ID)
                };
            }
            if (_isCheckFlowStatus && status.Length > 0 && !status.Contains(detail.TRANSFER_STATUS_SC))
            {
                return new SyncResult()
                {
                    IS_OK = "N",
                    DATA_ID = _order.TRANSFER_ID,
                    DATA_LINE_ID = detail.LINE_ID.ToString(),
                    ERROR_MSG = string.Format(C.R("Inv_000142"), string.Join(",", status.Select(n => _sysCode.GetDetailName(n.ToString()))), detail.LINE_ID)
                };
            }
            return new SyncResult()
            {
                IS_OK = "Y",
            };
        }

        /// <summary>
        /// Each line needs a target location, a target LPN when it has a source LPN, and a target
        /// case when it has a source case. The first failing line throws, and because the tests are
        /// chained with else-if, only the first rule that line breaks is reported.
        /// </summary>
        public void CheckDetailFromData(List<inv_transfer_detail> transferDetail)
        {
            foreach (var item in transferDetail)
            {
                if (string.IsNullOrEmpty(item.TO_LOC))
                {
                    throw new BusinessException(string.Format(C.R("Inv_000209"),item.OWNER_ID,item.SKU_ID));
               
                }
                else if (!string.IsNullOrEmpty(item.FROM_LPN_ID) && string.IsNullOrEmpty(item.TO_LPN_ID))
                {
                    throw new BusinessException(string.Format(C.R("Inv_000210"),item.OWNER_ID,item.SKU_ID));
               
                }
                else if (!string.IsNullOrEmpty(item.FROM_CASE_ID) && string.IsNullOrEmpty(item.TO_CASE_ID))
                {
                    throw new BusinessException(string.Format(C.R("Inv_000209"),item.OWNER_ID,item.SKU_ID));
                
                }
            }

        }
    }
}
