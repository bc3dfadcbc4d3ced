/*
 * Confirms or cancels the picks of one inventory-move detail line. It checks line and pick
 * statuses, posts each pick's quantity to stock through InvTransRecord, marks or deletes the
 * picks, and then takes the picked total out of the line's allocated quantity. A caller sets the
 * related order data with SetRelatedData, optionally the picks with SetPickDetails, then the line
 * with SetProcessData before calling Exceute or Cancel. SetProcessData empties PickDetails, which
 * Exceute fills with the picks it confirmed and which Cancel and UpdateDetail read. The map set by
 * SetPickDetails is kept across lines.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Inv;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.Processor.DetailProcessor.InvMove
{
    /// <summary>
    /// 移库单确认完成的处理
    /// </summary>
    public partial class ConfirmProcessor
    {
        protected IWmsWorkContext _unity;
        private WMSCrudRepository _repo;
        private UnitOfWorkWrap<scmwmsContext> _unitofWorkWrap;
        /// <summary>
        /// The line being processed; it is null until SetProcessData, and CheckExist rejects that.
        /// </summary>
        private inv_move_detail detail;
        private List<inv_move_pick_detail> _pickDetailList;
        /// <summary>
        /// Picks chosen by the caller; when set, Exceute confirms its keys instead of querying the
        /// line's New picks.
        /// </summary>
        private Dictionary<inv_move_pick_detail, decimal> pickDetails;
        private SysCodeSetting _sysCode;
        private InvCommonMethod _invCommonMethod;
        private InvTransRecord _invTransRecord;
        private CacheInvMoveRelatedData relatedData;
        protected CacheInvMoveRelatedData RelatedData => relatedData;
        private CacheOwnerInfo ownerInfo;
        /// <summary>
        /// Chooses how UpdateInventory posts stock; it defaults to First when SetProcessData is
        /// given none.
        /// </summary>
        private InventoryExecuteType inventoryExecuteType;
        private InvFunction _invFucntion;
        /// <summary>
        /// 构造函数
        /// </summary>
        public ConfirmProcessor(IWmsWorkContext unity)
        {
            this._unity = unity;
            this.InitByUnity();
        }
        /// <summary>
        /// 移库单
        /// </summary>
        public inv_move Order { get { return this.RelatedData.GetOrder(); } }
        public inv_move_detail Detail { get { return this.detail; } }
        private owner Owner { get { return ownerInfo.GetOwner(Order.OWNER_ID); } }

        /// <summary>
        /// Created on first read, so it is never null; callers may add picks through it before
        /// Cancel.
        /// </summary>
        public List<inv_move_pick_detail> PickDetails { get { if (this._pickDetailList == null) { this._pickDetailList = new List<inv_move_pick_detail>(); } return _pickDetailList; } }
        public void SetRelatedData(CacheInvMoveRelatedData relatedData)
        {
            this.relatedData = relatedData;
        }
        public void SetPickDetails(List<inv_move_pick_detail> pickDetails)
        {
            // Each pick maps to its MOVE_QTY, or to 0 when that is null.
            this.pickDetails = pickDetails.ToDictionary(n => n, n => n.MOVE_QTY.GetValueOrDefault());
        }
        public void SetPickDetails(Dictionary<inv_move_pick_detail, decimal> pickDetails)
        {
            this.pickDetails = pickDetails;
        }
        public void SetProcessData(inv_move_detail detail, InventoryExecuteType inventoryExecuteType = InventoryExecuteType.First)
        {
            this.detail = detail;
            this.inventoryExecuteType = inventoryExecuteType;
            // Clears the picks of the previous line so UpdateDetail and Cancel only see this
            // line's picks.
            BeginReset();
        }
        /// <summary>
        /// Takes the repository, unit of work wrap, caches and helpers of the work context (as the
        /// InvOtransfer detail processors do).
        /// </summary>
        private void InitByUnity()
        {
            _repo = _unity.Resolve<WMSCrudRepository>();
            _unitofWorkWrap = _unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            _sysCode = new SysCodeSetting(SysCodeSetting.MOVE_STATUS, _unity);
            _invCommonMethod = _unity.Resolve<InvCommonMethod>();
            _invTransRecord = _unity.Resolve<InvTransRecord>();
            ownerInfo = _unity.Resolve<CacheOwnerInfo>();
            _invFucntion = _unity.Resolve<InvFunction>();
        }

        private void BeginReset()
        {
            this._pickDetailList = null;
        }
        private void EndReset()
        {
            this.inventoryExecuteType = InventoryExecuteType.First;
            this.detail = null;
        }

        private void CheckConfirmQty()
        {
            // Runs before any pick is touched, so a line with nothing allocated fails without
            // changes.
            if (CommonMethod.GetDecReduce(Detail.MOVE_ALLOCATED_QTY)
                <= 0)
            {
                throw new BusinessException(C.R("没有确认数量"));
            }
        }
        private List<inv_move_pick_detail> GetPicks(Expression<Func<inv_move_pick_detail, bool>> detailsFilter)
        {
            // Limited to the current order's picks before the caller's filter is applied; ToList
            // runs the query once.
            return _repo.GetQueryableByQuery<inv_move_pick_detail>(x => x.MOVE_ID == Order.MOVE_ID)
                .Where(detailsFilter)
                .ToList();
        }
        private void UpdateDetail(bool isCancel)
        {
            // Confirming moves the picked total from allocated into confirmed; cancelling only
            // removes it from allocated.
            var number = isCancel ? -1 : 1;
            // Sum skips null MOVE_QTY values, and an empty list gives 0, which leaves both
            // quantities unchanged.
            var qty = PickDetails.Sum(s => s.MOVE_QTY);
            // Example: allocated 10, confirmed 0, picks summing to 4; a cancel gives allocated 6
            // and confirmed 0, a confirm gives 6 and 4.
            Detail.MOVE_ALLOCATED_QTY = Detail.MOVE_ALLOCATED_QTY - qty;
            Detail.MOVE_CONFIRM_QTY = Detail.MOVE_CONFIRM_QTY + (isCancel ? 0 : qty);
            // The status is worked out after both quantities change, with this detail passed in.
            Detail.MOVE_STATUS_SC = _invCommonMethod.GetInvMoveDetailStatus(Detail.MOVE_ID, Detail.LINE_ID.ToString(), this._unity, this.Detail);
        }

        private void UpdateInventory(List<inv_move_pick_detail> picks, bool isCancel)
        {
            var number = isCancel ? -1 : 1;
            foreach (var pick in picks)
            {
                // The sign makes a cancel post the negative quantity, so a pick of 5 posts 5 on
                // confirm and -5 on cancel.
                var qty = CommonMethod.GetDecValue(pick.MOVE_QTY) * number;
                // The Third execution type posts the signed pick quantity under the detail table
                // name with the Move operation, so a cancel reverses the move on this branch too.
                if (inventoryExecuteType == InventoryExecuteType.Third)
                {
                    _invTransRecord.ExecuteSpInventory(_unitofWorkWrap.UnitOfWork, pick, "inv_move_detail", "Y", InvOperationType.Move, qty);
                }
                else
                {
                    // Other execution types post on the pick table as MoveConfirm, passing the
                    // unit of work's SQL executor and the execution type along.
                    _invTransRecord.ExecuteSpInventory(_unitofWorkWrap.UnitOfWork, pick, "inv_move_pick_detail", "Y", InvOperationType.MoveConfirm, qty, null, true, this._unitofWorkWrap.ExecuteSql, null, inventoryExecuteType);
                }
            }
        }
        /// <summary>
        /// Confirms the line's picks given by SetPickDetails (else its picks still New): every pick
        /// is checked first, then its stock is posted (UpdateInventory) and it is marked confirmed
        /// (ConfirmPick); last the picked total moves from allocated to confirmed on the line.
        /// A pick is confirmed with its whole MOVE_QTY.
        /// </summary>
        public void Exceute()
        {
            CheckExist();
            CheckDetailStatus(InvMoveStatus.Allocated, InvMoveStatus.PartAllocated, InvMoveStatus.PartConfirmed);
            CheckConfirmQty();
            var picks = pickDetails != null
                ? pickDetails.Keys.ToList()
                : GetPicks(p => p.LINE_ID == Detail.LINE_ID && p.MOVE_STATUS_SC == InvMoveStatus.New);
            // Every pick is checked before any stock is posted, so one pick that is not New stops
            // the confirm before UpdateInventory runs.
            picks.ForEach(CheckPickStatus);
            UpdateInventory(picks, false);
            picks.ForEach(ConfirmPick);
            // Keeps the confirmed picks so UpdateDetail can sum them.
            PickDetails.AddRange(picks);
            UpdateDetail(false);
        }

        /// <summary>
        /// 取消
        /// </summary>
        public void Cancel()
        {
            // With no picks recorded the cancel does nothing, even before the line is checked.
            if (PickDetails.Count == 0) return;
            CheckExist();
            // Unlike Exceute, this does not accept PartConfirmed lines.
            CheckDetailStatus(InvMoveStatus.Allocated, InvMoveStatus.PartAllocated);

            PickDetails.ForEach(f =>
            {
                CheckPickStatus(f);
            });
            UpdateInventory(PickDetails, true);

            // Picks are deleted only after their stock is reversed, and UpdateDetail still sums
            // them from PickDetails.
            _unitofWorkWrap.Delete(PickDetails);

            UpdateDetail(true);
        }
        private void CheckPickStatus(inv_move_pick_detail pick)
        {
            // Only picks still New may be confirmed or cancelled.
            if (!pick.MOVE_STATUS_SC.Equals(InvMoveStatus.New))
            {
                throw new BusinessException(C.R("Processor_Inv_000012"));
            }
        }

        private void CheckExist()
        {
            if (Detail == null)
            {
                throw new BusinessException(C.R("AssetsManager_000018"));
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="status">允许的移库单明细状态</param>
        public void CheckDetailStatus(params int[] status)
        {
            // Cancelled and Closed lines are rejected whatever statuses are allowed.
            if (Detail.MOVE_STATUS_SC.Equals(CommonStatus.Cancelled) || Detail.MOVE_STATUS_SC.Equals(CommonStatus.Closed))
            {
                throw new BusinessException(string.Format(C.R("Processor_Inv_000013"), Order.MOVE_ID));
            }
            // With no allowed statuses given, any line that is not Cancelled or Closed passes.
            if (status.Length > 0)
            {
                if (!status.Contains(Detail.MOVE_STATUS_SC))
                {
                    // The message lists the allowed statuses by their display names from the move
                    // status codes.
                    throw new BusinessException(string.Format(C.R("Processor_Inv_000014"), Detail.MOVE_ID + Detail.LINE_ID.ToString(), String.Join(",", status.Select(n => _sysCode.GetDetailName(n.ToString())).ToList())));
                }
            }
        }

        private void ConfirmPick(inv_move_pick_detail pick)
        {
            // The status is set before the transaction record and message are made, and the pick
            // is saved last.
            pick.MOVE_STATUS_SC = InvMoveStatus.Confirmed;
            // The transaction records the pick's whole MOVE_QTY.
            _invTransRecord.SaveMoveInvTrans(_unity, _unitofWorkWrap.UnitOfWork, pick, CommonMethod.GetDecValue(pick.MOVE_QTY), _unitofWorkWrap, null, inventoryExecuteType);
            _invFucntion.SendInvMoveConfirmMessage(pick, _unity, false);
            _repo.Update(pick);
        }
    }
}
