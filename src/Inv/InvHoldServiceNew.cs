/*
 * Releases inventory holds (inv_hold records) one at a time or in a batch, working on state held
 * in the instance. Callers load holds with SetInvHold or SetInvHolds; BatchExecuteInvUnHold then
 * places each loaded hold into _invHold and runs ExecuteInvUnHold on it. Each release validates
 * the hold and moves quantity from HOLD_QTY to UNHOLD_QTY. It then queues a hold transaction
 * record, calls the inventory stored procedure and logs an event in the background. The batch path
 * commits the unit of work once, after every record has been tried.
 */
using Quantum.FrameWorkCore.WebUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SCMWMS.WMS.Model.Model;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx;

namespace SCM.WMS7.Service.Inv
{
    public partial class InvHoldServiceNew : AppServiceBase
    {
        private CrudRepositoryBase _repo;
        private InvTransRecord _invTransRecord;

        public InvHoldServiceNew(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, Common.EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            this._repo = unity.Resolve<CrudRepositoryBase>();
            this._invTransRecord = unity.Resolve<InvTransRecord>();
        }
        /// <summary>
        /// When true, the batch path calls UnitOfWorkWrap.ResetCommit before its final Commit.
        /// </summary>
        private bool _isAutoCommit;
        private List<inv_hold> _invHolds;
        private inv_hold _invHold;
        private DTO_LOGIN_USER_INFO _user;
        /// <summary>
        /// Read from the user context on first access and cached for the lifetime of this service
        /// instance.
        /// </summary>
        public DTO_LOGIN_USER_INFO User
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
        public void SetAutoCommit(bool isAutoCommit)
        {
            _isAutoCommit = isAutoCommit;
        }

        public void SetInvHold(string invHoldId)
        {
            SetInvHold(_repo.GetByID<inv_hold>(invHoldId));
        }
        public List<inv_hold> InvHolds => _invHolds;

        public void SetInvHolds(List<string> invHoldIds)
        {
            // Looks up the records whose HOLD_ID is in the given list and replaces any previously
            // loaded batch.
            _invHolds = _repo.GetByIDs<inv_hold>(x => x.HOLD_ID, invHoldIds, false);
        }
        public void SetInvHold(inv_hold invHold)
        {
            _invHold = invHold;
        }

        #region 批量解冻
        public List<SyncResult> BatchExecuteInvUnHold()
        {
            var results = new List<SyncResult>();
            // A failed check here throws before the loop, so no record in the batch is processed.
            CheckInvHolds(_invHolds);
            foreach (var invHold in _invHolds)
            {
                // Each record starts as a success, keyed by its LOT rather than its hold id.
                var result = new SyncResult()
                {
                    DATA_ID = invHold.LOT,
                    IS_OK = "Y"
                };
                // A failure on one record is caught and reported in its result with IS_OK "N" and
                // the exception message, and the loop goes on to the next record.
                try
                {
                    SetInvHold(invHold);
                    ExecuteInvUnHold();
                }
                catch (Exception ex)
                {
                    result.IS_OK = "N";
                    result.ERROR_MSG = ex.Message;
                }
                results.Add(result);
            }
            if (_isAutoCommit)
            {
                UnitOfWorkWrap.ResetCommit();
            }
            UnitOfWorkWrap.Commit();
            return results;
        }
        #endregion

        #region 解冻
        /// <summary>
        /// 解冻
        /// </summary>
        public void ExecuteInvUnHold(decimal unHoldQty = 0)
        {
            CheckExist();
            CheckInvHoldStatus();
            // An argument of zero or less means "release everything still held". For example, with
            // HOLD_QTY 10 and UNHOLD_QTY 0, a call with 4 leaves HOLD_QTY 6, UNHOLD_QTY 4 and
            // status PartUnHold. A later call with no argument then takes qty 6, giving HOLD_QTY 0
            // and status UnHold.
            decimal qty = unHoldQty > 0 ? unHoldQty : _invHold.HOLD_QTY.Value;
            CheckUnInvHoldQty(qty);
            _invHold.UNHOLD_QTY = _invHold.UNHOLD_QTY + qty;
            _invHold.HOLD_QTY = _invHold.HOLD_QTY - qty;
            _invHold.HOLD_STATUS_SC = _invHold.HOLD_QTY == 0 ? HoldStatus.UnHold : HoldStatus.PartUnHold;
            _invHold.UNHOLD_BY = User.UserID;
            _invHold.UNHOLD_DATE = DateTime.Now;
            _invHold.CheckQty();
            //冻结交易记录
            UnitOfWorkWrap.Insert(_invTransRecord.BuildInvHoldTrans(Unity, UnitOfWork, _invHold, isHold: false));
            //解冻执行调用sp
            var invHoldDto = WmsAutoMapper.Mapper.Map<inv_hold, InvHoldEditDTO>(_invHold);
            // The quantity argument is built from the updated, cumulative UNHOLD_QTY, together
            // with 0.
            _invTransRecord.ExecuteSpInventory(UnitOfWork, invHoldDto, "InvHoldEditDTO", "N", InvOperationType.Hold, CommonMethod.GetDecReduce(new decimal?[] { 0M, _invHold.UNHOLD_QTY }), updateSql:UnitOfWorkWrap.ExecuteSql);
            SendUnHoldMessage(invHoldDto, false);
        }

        /// <summary>
        /// Records the "inventory unhold" event of the release in the background, as
        /// InvInfoService.SendUnHoldMessage does; isSync is SaveEventLog's isSync.
        /// </summary>
        private void SendUnHoldMessage(InvHoldEditDTO invHoldEditDTO, bool isSync)
        {
            // The user and session id are read on the calling thread and captured by the closure,
            // so the background task logs with the caller's values. The task resolves the
            // warehouse from its own taskUnity.
            DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();
            var userssid = UserContext.GetUserSessionID();
            ScopedTask.Run(taskUnity =>
            {
                SCM.WMS7.Service.Tools.MessageTool.SaveEventLog(nameof(WmsWorkContext.WMS), C.R("库存解冻"), Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(invHoldEditDTO), user, userssid, null, null, null, null, CommonMethod.GetWh(taskUnity), isSync);
            });
        }

        /// <summary>
        /// 校验冻结记录
        /// </summary>
        private void CheckInvHolds(List<inv_hold> invHolds)
        {
            if (invHolds.IsEmpty())
            {
                throw new BusinessException(C.R("InvFunction_00008"));
            }
            // The whole batch is rejected if any record is already fully released; partly released
            // records may still be processed.
            if (invHolds.Any(x => x.HOLD_STATUS_SC.Equals(HoldStatus.UnHold)))
            {
                throw new BusinessException(C.R("存在解冻状态的单据"));
            }
        }
        private void CheckExist()
        {
            if (_invHold == null)
            {
                throw new BusinessException(C.R("InvFunction_00008"));
            }
        }
        private void CheckInvHoldStatus()
        {
            // Only a full UnHold status blocks the release, so a PartUnHold record can be released
            // further.
            if (_invHold.HOLD_STATUS_SC.Equals(HoldStatus.UnHold))
            {
                throw new BusinessException(C.R("Inv_000111"));
            }
        }
        private void CheckUnInvHoldQty(decimal unHoldQty)
        {
            // This also catches a full release of a hold whose HOLD_QTY is already zero.
            if (unHoldQty <= 0)
            {
                throw new BusinessException(C.R("InvFunction_00009"));
            }
            if (unHoldQty > _invHold.HOLD_QTY)
            {
                throw new BusinessException(C.R("解冻数量不应大于冻结数量"));
            }
        }
        #endregion
    }
}
