/*
 * Confirms or cancels the confirmation of one transfer detail line and its pick rows. A caller
 * passes in the detail with SetProcessData and the order data with SetRelatedData, plus lot
 * attributes, and optionally pick rows, inventory lots and locations. It then calls Exceute or
 * Cancel. Exceute checks the detail, builds a target lot for each pick, posts inventory and
 * transaction records, marks the picks Confirmed and moves quantity from allocated to confirmed.
 * Cancel runs the same inventory call with negated quantities, records cancel transactions,
 * returns the picks to New and moves quantity back. The processed picks collect in PickDetails,
 * and UpdateDetail sums them to adjust the detail.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using Microsoft.EntityFrameworkCore.Internal;
using Quantum.Framework;
using Quantum.Framework.Core.ExceptionEx;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Inv;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.DetailProcessor.InvOtransfer
{
    public partial class ConfirmProcessor
    {
        protected IWmsWorkContext _unity;
        private CrudRepositoryBase _repo;
        private UnitOfWorkWrap<scmwmsContext> _unitofWorkWrap;
        /// <summary>
        /// Detail line being processed, set by SetProcessData; every public operation reads it
        /// through Detail and CheckExist rejects null.
        /// </summary>
        private inv_otransfer_detail detail;
        /// <summary>
        /// Picks handled in the current run; BeginReset nulls it on each SetProcessData so
        /// UpdateDetail only sums picks of the current detail.
        /// </summary>
        private List<inv_otransfer_opick_detail> _pickDetailList;
        /// <summary>
        /// When set, Exceute and Cancel take its keys as the picks to process instead of querying
        /// by line and status.
        /// </summary>
        private Dictionary<inv_otransfer_opick_detail, decimal> pickDetails;

        private SysCodeSetting _sysCode;
        private InvCommonMethod _invCommonMethod;
        private InvTransRecord _invTransRecord;
        private CacheInvOtransferRelatedData relatedData;

        protected CacheInvOtransferRelatedData RelatedData => relatedData;
        private CacheOwnerInfo ownerInfo;



        /// <summary>
        /// Passed unchanged to the inventory call in UpdateInventory; SetProcessData defaults it to
        /// CANCELOTHER.
        /// </summary>
        private InventoryExecuteType inventoryExecuteType;
        private WHConfigQueryDTO _whModel;
        /// <summary>
        /// Target lot built for the most recent pick; FillingPick overwrites it for each pick
        /// before copying LOT and KEY_LOT onto that pick.
        /// </summary>
        private lot_attribute _toLotAttribute;
        private List<lot_attribute> _lotAttributes;
        /// <summary>
        /// Target lots that ExecuteInvAndTran and CancelPicks look up by the pick's TO_LOT. Exceute
        /// replaces it with a fresh list it fills itself, while Cancel uses the list given to
        /// SetLotAttribute, so that list must be non-null before Cancel.
        /// </summary>
        private List<lot_attribute> _toLotAttributes;

        private DTO_LOGIN_USER_INFO _user;
        /// <summary>
        /// Read only by Cancel, which then writes transactions and picks through the unit of work
        /// wrap, and passed on to the cancel transaction call.
        /// </summary>
        private bool _isEnableUnitWorkWrap;

        private List<inv_lot> _invLots;
        private List<location> _locations;

        /// <summary>
        /// A processor working in the current work context.
        /// </summary>
        public ConfirmProcessor() : this(QuantumContexts.Context.GetCurrentWorkContxt<IWmsWorkContext>())
        {
        }

        /// <summary>
        /// Dependencies are resolved at once, so the work context must already provide the
        /// repository, wrap, helpers and warehouse.
        /// </summary>
        public ConfirmProcessor(IWmsWorkContext unity)
        {
            _unity = unity;
            InitByUnity();
        }

        /// <summary>
        /// Takes the repository, unit of work wrap, caches and helpers of the work context.
        /// </summary>
        private void InitByUnity()
        {
            _repo = _unity.Resolve<CrudRepositoryBase>();
            _unitofWorkWrap = _unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            _sysCode = new SysCodeSetting(SysCodeSetting.OTRANSFER_STATUS, _unity);
            _invCommonMethod = _unity.Resolve<InvCommonMethod>();
            _invTransRecord = _unity.Resolve<InvTransRecord>();
            ownerInfo = _unity.Resolve<CacheOwnerInfo>();
            _whModel = _unity.GetWh();
        }

        /// <summary>
        /// Source lot attributes are required before Exceute, where GenerateToLotDetailDto uses
        /// First and throws when no entry has the pick's LOT. Both lists are also used for
        /// transaction lookups.
        /// </summary>
        public void SetLotAttribute(List<lot_attribute> lotAttributes, List<lot_attribute> tolotAttributes = null)
        {
            _lotAttributes = lotAttributes;
            _toLotAttributes = tolotAttributes;
        }

        /// <summary>
        /// Optional; when null or missing a lot, the inventory call gets a null invLot for that
        /// pick.
        /// </summary>
        public void SetInvLots(List<inv_lot> invLots)
        {
            _invLots = invLots;
        }

        /// <summary>
        /// Optional; picks are matched by TO_LOC against LOC, and a miss passes a null toLocation.
        /// </summary>
        public void SetLoctions(List<location> locations)
        {
            _locations = locations;
        }


        /// <summary>
        /// Reads through RelatedData, so SetRelatedData must come before anything that touches
        /// Order, such as the status error message or the repository fallback in GetPicks.
        /// </summary>
        public inv_otransfer Order
        {
            get { return RelatedData.GetOrder(); }
        }
        public inv_otransfer_detail Detail
        {
            get { return detail; }
        }

        private owner Owner
        {
            get { return ownerInfo.GetOwner(Order.OWNER_ID, false); }
        }
        /// <summary>
        /// Created on first access; Exceute and Cancel append the processed picks here, and callers
        /// can read them afterwards.
        /// </summary>
        public List<inv_otransfer_opick_detail> PickDetails
        {
            get
            {
                if (_pickDetailList == null)
                {
                    _pickDetailList = new List<inv_otransfer_opick_detail>();
                }
                return _pickDetailList;
            }
        }
        /// <summary>
        /// Fetched from the user context once and cached for the processor's lifetime.
        /// </summary>
        private DTO_LOGIN_USER_INFO LoginUser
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

        public void SetRelatedData(CacheInvOtransferRelatedData relatedData)
        {
            this.relatedData = relatedData;
        }

        public void EnableUnitOfWorkWrap()
        {
            _isEnableUnitWorkWrap = true;
        }

        /// <summary>
        /// Uses each pick's OTRANSFER_QTY as its value, or 0 when null; a pick listed twice makes
        /// ToDictionary throw ArgumentException.
        /// </summary>
        public void SetPickDetails(List<inv_otransfer_opick_detail> pickDetails)
        {
            this.pickDetails = pickDetails.ToDictionary(n => n, n => n.OTRANSFER_QTY.GetValueOrDefault());
        }
        public void SetPickDetails(Dictionary<inv_otransfer_opick_detail, decimal> pickDetails)
        {
            this.pickDetails = pickDetails;
        }

        /// <summary>
        /// 根据pick生成目标批属性
        /// </summary>
        private void BuildToLot(inv_otransfer_opick_detail pick)
        {
            bool isKeyLotOn = CacheSysSetting.IsSettingSwitchOn(_unity, "SYS-10224");
            var detailEditDTO = GenerateToLotDetailDto(pick);
            _toLotAttribute = CommonMethod.GetCheckLotAndKeyLot(detailEditDTO, TransType.TR, "TO_", _whModel, isCheckKeyLotType: true, isKeyLotOn: isKeyLotOn);
            if (_toLotAttribute != null)
            {
                _toLotAttributes.Add(_toLotAttribute);
            }
        }

        /// <summary>
        /// Each target field uses the detail's TO_ value unless it is empty, and otherwise falls
        /// back to the pick's source lot. For example, an empty TO_LOT_ATTR01 with a source
        /// LOT_ATTR01 of "A" yields "A".
        /// </summary>
        private InvOtransferDetailSaveLotData GenerateToLotDetailDto(inv_otransfer_opick_detail pick)
        {
            var data = new InvOtransferDetailSaveLotData();
            var fromLotAttr = _lotAttributes.First(p => p.LOT == pick.LOT);
            data.TO_LOT_ATTR01 = string.IsNullOrEmpty(Detail.TO_LOT_ATTR01) ? fromLotAttr.LOT_ATTR01 : Detail.TO_LOT_ATTR01;
            data.TO_LOT_ATTR02 = string.IsNullOrEmpty(Detail.TO_LOT_ATTR02) ? fromLotAttr.LOT_ATTR02 : Detail.TO_LOT_ATTR02;
            data.TO_LOT_ATTR03 = string.IsNullOrEmpty(Detail.TO_LOT_ATTR03) ? fromLotAttr.LOT_ATTR03 : Detail.TO_LOT_ATTR03;
            data.TO_LOT_ATTR04 = string.IsNullOrEmpty(Detail.TO_LOT_ATTR04) ? fromLotAttr.LOT_ATTR04 : Detail.TO_LOT_ATTR04;
            data.TO_LOT_ATTR05 = string.IsNullOrEmpty(Detail.TO_LOT_ATTR05) ? fromLotAttr.LOT_ATTR05 : Detail.TO_LOT_ATTR05;
            data.TO_LOT_ATTR06 = string.IsNullOrEmpty(Detail.TO_LOT_ATTR06) ? fromLotAttr.LOT_ATTR06 : Detail.TO_LOT_ATTR06;
            data.TO_LOT_ATTR07 = string.IsNullOrEmpty(Detail.TO_LOT_ATTR07) ? fromLotAttr.LOT_ATTR07 : Detail.TO_LOT_ATTR07;
            data.TO_LOT_ATTR08 = string.IsNullOrEmpty(Detail.TO_LOT_ATTR08) ? fromLotAttr.LOT_ATTR08 : Detail.TO_LOT_ATTR08;
            data.TO_LOT_ATTR09 = string.IsNullOrEmpty(Detail.TO_LOT_ATTR09) ? fromLotAttr.LOT_ATTR09 : Detail.TO_LOT_ATTR09;
            data.TO_LOT_ATTR10 = string.IsNullOrEmpty(Detail.TO_LOT_ATTR10) ? fromLotAttr.LOT_ATTR10 : Detail.TO_LOT_ATTR10;
            data.TO_LOT_ATTR11 = string.IsNullOrEmpty(Detail.TO_LOT_ATTR11) ? fromLotAttr.LOT_ATTR11 : Detail.TO_LOT_ATTR11;
            data.TO_LOT_ATTR12 = string.IsNullOrEmpty(Detail.TO_LOT_ATTR12) ? fromLotAttr.LOT_ATTR12 : Detail.TO_LOT_ATTR12;
            data.TO_LOT_ATTR13 = string.IsNullOrEmpty(Detail.TO_LOT_ATTR13) ? fromLotAttr.LOT_ATTR13 : Detail.TO_LOT_ATTR13;
            data.TO_LOT_ATTR14 = string.IsNullOrEmpty(Detail.TO_LOT_ATTR14) ? fromLotAttr.LOT_ATTR14 : Detail.TO_LOT_ATTR14;
            data.TO_LOT_ATTR15 = string.IsNullOrEmpty(Detail.TO_LOT_ATTR15) ? fromLotAttr.LOT_ATTR15 : Detail.TO_LOT_ATTR15;
            data.TO_LOT_ATTR16 = string.IsNullOrEmpty(Detail.TO_LOT_ATTR16) ? fromLotAttr.LOT_ATTR16 : Detail.TO_LOT_ATTR16;
            data.TO_LOT_ATTR17 = string.IsNullOrEmpty(Detail.TO_LOT_ATTR17) ? fromLotAttr.LOT_ATTR17 : Detail.TO_LOT_ATTR17;
            data.TO_LOT_ATTR18 = string.IsNullOrEmpty(Detail.TO_LOT_ATTR18) ? fromLotAttr.LOT_ATTR18 : Detail.TO_LOT_ATTR18;
            data.TO_LOT_ATTR19 = string.IsNullOrEmpty(Detail.TO_LOT_ATTR19) ? fromLotAttr.LOT_ATTR19 : Detail.TO_LOT_ATTR19;
            data.TO_LOT_ATTR20 = string.IsNullOrEmpty(Detail.TO_LOT_ATTR20) ? fromLotAttr.LOT_ATTR20 : Detail.TO_LOT_ATTR20;
            data.TO_LOT_ATTR21 = string.IsNullOrEmpty(Detail.TO_LOT_ATTR21) ? fromLotAttr.LOT_ATTR21 : Detail.TO_LOT_ATTR21;
            data.TO_LOT_ATTR22 = string.IsNullOrEmpty(Detail.TO_LOT_ATTR22) ? fromLotAttr.LOT_ATTR22 : Detail.TO_LOT_ATTR22;
            data.TO_LOT_ATTR23 = string.IsNullOrEmpty(Detail.TO_LOT_ATTR23) ? fromLotAttr.LOT_ATTR23 : Detail.TO_LOT_ATTR23;
            data.TO_LOT_ATTR24 = string.IsNullOrEmpty(Detail.TO_LOT_ATTR24) ? fromLotAttr.LOT_ATTR24 : Detail.TO_LOT_ATTR24;
            data.TO_LOT_ATTR25 = string.IsNullOrEmpty(Detail.TO_LOT_ATTR25) ? fromLotAttr.LOT_ATTR25 : Detail.TO_LOT_ATTR25;
            // Numeric and date attributes fall back when they have no value instead of when they
            // are empty.
            data.TO_LOT_ATTR26 = Detail.TO_LOT_ATTR26.HasValue == false ? fromLotAttr.LOT_ATTR26 : Detail.TO_LOT_ATTR26;
            data.TO_LOT_ATTR27 = Detail.TO_LOT_ATTR27.HasValue == false ? fromLotAttr.LOT_ATTR27 : Detail.TO_LOT_ATTR27;
            data.TO_LOT_ATTR28 = Detail.TO_LOT_ATTR28.HasValue == false ? fromLotAttr.LOT_ATTR28 : Detail.TO_LOT_ATTR28;
            data.TO_LOT_ATTR29 = Detail.TO_LOT_ATTR29.HasValue == false ? fromLotAttr.LOT_ATTR29 : Detail.TO_LOT_ATTR29;
            data.TO_LOT_ATTR30 = Detail.TO_LOT_ATTR30.HasValue == false ? fromLotAttr.LOT_ATTR30 : Detail.TO_LOT_ATTR30;
            data.TO_FACTORY_CODE = string.IsNullOrEmpty(Detail.TO_FACTORY_CODE) ? fromLotAttr.FACTORY_CODE : Detail.TO_FACTORY_CODE;
            data.TO_STORAGE_LOCATION = string.IsNullOrEmpty(Detail.TO_STORAGE_LOCATION) ? fromLotAttr.STORAGE_LOCATION : Detail.TO_STORAGE_LOCATION;
            data.TO_EXTERNAL_LOT = string.IsNullOrEmpty(Detail.TO_EXTERNAL_LOT) ? fromLotAttr.EXTERNAL_LOT : Detail.TO_EXTERNAL_LOT;
            data.TO_SKU_PROPERTY = string.IsNullOrEmpty(Detail.TO_SKU_PROPERTY) ? fromLotAttr.SKU_PROPERTY : Detail.TO_SKU_PROPERTY;
            // Dates also fall back when set to default(DateTime), so an unset date is not carried
            // into the target lot.
            data.TO_PRODUCE_DATE = Detail.TO_PRODUCE_DATE.HasValue == false || Detail.TO_PRODUCE_DATE == default ? fromLotAttr.PRODUCE_DATE : Detail.TO_PRODUCE_DATE;
            data.TO_EXPIRE_DATE = Detail.TO_EXPIRE_DATE.HasValue == false || Detail.TO_EXPIRE_DATE == default ? fromLotAttr.EXPIRE_DATE : Detail.TO_EXPIRE_DATE;
            // The receipt id comes from the detail's RECEIPT_ID, not from a TO_ field.
            data.TO_RECEIPT_ID = string.IsNullOrEmpty(Detail.RECEIPT_ID) ? fromLotAttr.RECEIPT_ID : Detail.RECEIPT_ID;
            // A null or zero line id falls back to the source lot; if that is also null, the ??
            // gives 0.
            data.TO_RECEIPT_LINE_ID = (Detail.RECEIPT_LINE_ID.HasValue == false || Detail.RECEIPT_LINE_ID == default(decimal) ? fromLotAttr.RECEIPT_LINE_ID : Detail.RECEIPT_LINE_ID) ?? default;
            // Receipt date always comes from the source lot, with DateTime.Now used when it is
            // null or DateTime.MinValue.
            data.TO_RECEIPT_DATE = fromLotAttr.RECEIPT_DATE == null || fromLotAttr.RECEIPT_DATE == DateTime.MinValue ? DateTime.Now : fromLotAttr.RECEIPT_DATE.Value;

            // Identity and pack fields come straight from the detail, and LOT and KEY_LOT from the
            // pick, with no fallback.
            data.OWNER_ID = Detail.OWNER_ID;
            data.SKU_OWNER_ID = Detail.SKU_OWNER_ID;
            data.SKU_ID = Detail.SKU_ID;
            data.TO_OWNER_ID = Detail.TO_OWNER_ID;
            data.TO_SKU_OWNER_ID = Detail.TO_SKU_OWNER_ID;
            data.TO_SKU_ID = Detail.TO_SKU_ID;
            data.LOT = pick.LOT;
            data.KEY_LOT = pick.KEY_LOT;
            data.TO_PACK_ID = Detail.TO_PACK_ID;
            return data;
        }


        /// <summary>
        /// Must be called for each detail before Exceute or Cancel; it also clears the previous
        /// run's PickDetails.
        /// </summary>
        public void SetProcessData(inv_otransfer_detail detail, InventoryExecuteType inventoryExecuteType = InventoryExecuteType.CANCELOTHER)
        {
            this.detail = detail;
            this.inventoryExecuteType = inventoryExecuteType;
            BeginReset();
        }


        /// <summary>
        /// 确认: 生成目标批次, 变更库存并记交易, 拣货明细置为已确认, 更新明细的分配/确认数量
        /// </summary>
        public void Exceute()
        {
            // Checks run before any change: the detail exists, its status allows confirming, and
            // the allocated quantity is positive.
            CheckExist();
            CheckDetailStatus(InvOtransferStatus.Allocated, InvOtransferStatus.PartAllocated, InvOtransferStatus.PartConfirmed);
            CheckConfirmQty();
            var picks = pickDetails != null
                ? pickDetails.Keys.ToList()
                : GetPicks(p => p.LINE_ID == Detail.LINE_ID && p.OTRANSFER_STATUS_SC == InvOtransferStatus.New);
            // The fresh target lot list must exist before FillingPick, because BuildToLot appends
            // to it.
            InitTolotAttribute();
            // Sets TO_LOT and TO_KEY_LOT on each pick, which the inventory call and the
            // transaction lookup in ExecuteInvAndTran read afterwards.
            FillingPick(picks);
            UpdateInventory(picks, false);
            ExecuteInvAndTran(picks);
            // ExecuteInvAndTran has already set status Confirmed, so the update saves it; here
            // picks always go through _repo, whatever the wrap flag.
            picks.ForEach(p => _repo.Update(p));
            PickDetails.AddRange(picks);
            // Runs last because it sums the picks just added to PickDetails.
            UpdateDetail(false);
        }

        /// <summary>
        /// 取消确认: 冲回库存和交易, 拣货明细回到新建, 数量从确认退回分配
        /// </summary>
        public void Cancel()
        {
            // Only Confirmed or PartConfirmed lines can be reversed, and only their Confirmed
            // picks are picked up by default.
            CheckExist();
            CheckDetailStatus(InvOtransferStatus.Confirmed, InvOtransferStatus.PartConfirmed);
            var picks = pickDetails != null
                ? pickDetails.Keys.ToList()
                : GetPicks(p => p.LINE_ID == Detail.LINE_ID && p.OTRANSFER_STATUS_SC == InvOtransferStatus.Confirmed);
            // isCancel true negates the quantities and sends "N" to the inventory call.
            UpdateInventory(picks, true);
            var invTrans = new List<inv_trans>();
            CancelPicks(picks, invTrans);
            // With the wrap on, the collected cancel transactions are inserted and picks updated
            // through it; otherwise picks are updated through _repo.
            if (_isEnableUnitWorkWrap)
            {
                _unitofWorkWrap.Insert(invTrans);
                picks.ForEach(p => _unitofWorkWrap.Update(p));
            }
            else
                picks.ForEach(p => _repo.Update(p));
            PickDetails.AddRange(picks);
            UpdateDetail(true);
        }

        /// <summary>
        /// Clears the pick list so that PickDetails is recreated empty on next access.
        /// </summary>
        private void BeginReset()
        {
            _pickDetailList = null;
        }

        /// <summary>
        /// Restores the default execute type and drops the detail, after which CheckExist would
        /// throw until SetProcessData is called again.
        /// </summary>
        private void EndReset()
        {
            inventoryExecuteType = InventoryExecuteType.CANCELOTHER;
            detail = null;
        }

        private void CheckConfirmQty()
        {
            // Throws when the value GetDecReduce returns for the allocated quantity is zero or
            // less.
            if (CommonMethod.GetDecReduce(Detail.OTRANSFER_ALLOCATED_QTY) <= 0)
            {

                throw new BusinessException(C.R("没有确认数量"));
            }
        }

        /// <summary>
        /// Filters the cached picks of RelatedData in memory when present; otherwise queries the
        /// order's picks by OTRANSFER_ID and applies the same filter.
        /// </summary>
        private List<inv_otransfer_opick_detail> GetPicks(System.Linq.Expressions.Expression<Func<inv_otransfer_opick_detail, bool>> detailsFilter)
        {
            if (RelatedData != null)
            {
                return relatedData.GetPicks().AsQueryable().Where(detailsFilter).ToList();
            }
            else
                return _repo.GetQueryableByQuery<inv_otransfer_opick_detail>(x => x.OTRANSFER_ID == Order.OTRANSFER_ID).Where(detailsFilter).ToList();
        }

        /// <summary>
        /// Stops a pick from being confirmed without a usable target lot number.
        /// </summary>
        private void CheckToLot()
        {
            if (_toLotAttribute == null || string.IsNullOrEmpty(_toLotAttribute.LOT))
            {
                throw new BusinessException("");
            }
        }


        private void FillingPick(List<inv_otransfer_opick_detail> picks)
        {
            picks.ForEach(f =>
            {
                BuildToLot(f);
                CheckToLot();
                f.TO_KEY_LOT = _toLotAttribute.KEY_LOT;
                f.TO_LOT = _toLotAttribute.LOT;
            });
        }

        private void InitTolotAttribute()
        {
            _toLotAttributes = new List<lot_attribute>();
        }

        /// <summary>
        /// syb gives the direction: confirm moves quantity from allocated to confirmed, cancel
        /// moves it back.
        /// </summary>
        private void UpdateDetail(bool isCancel)
        {
            int syb = isCancel ? -1 : 1;
            // Sum over decimal? skips null quantities and gives 0 for an empty list, so no picks
            // means no change and no status recompute.
            decimal? extQty = PickDetails.Sum(s => s.OTRANSFER_QTY);
            if (extQty == 0)
                return;
            // For example, confirming picks totalling 10 on a line with 10 allocated and 0
            // confirmed gives 0 allocated and 10 confirmed; cancelling them restores 10 and 0.
            Detail.OTRANSFER_ALLOCATED_QTY -= (extQty * syb);
            Detail.OTRANSFER_CONFIRM_QTY += (extQty * syb);
            // Status is recomputed from the updated quantities after both quantities are changed.
            Detail.OTRANSFER_STATUS_SC = _invCommonMethod.GetInvOtransferDetailStatus(Detail.OTRANSFER_ID, Detail.LINE_ID.ToString(), _unity, Detail);
        }

        private void UpdateInventory(List<inv_otransfer_opick_detail> picks, bool isCancel)
        {
            foreach (var pick in picks)
            {
                int syb = isCancel ? -1 : 1;
                // The signed quantities are set on the mapped pickNew, not assigned on pick
                // itself, so a cancel does not leave negative quantities on the saved pick.
                var pickNew = AutoMapperTool.Map<inv_otransfer_opick_detail, inv_otransfer_opick_detail>(pick);
                pickNew.OTRANSFER_QTY = (pick.OTRANSFER_QTY * syb);
                pickNew.TO_OTRANSFER_QTY = (pick.TO_OTRANSFER_QTY * syb);
                // passQty is the signed quantity, for example -5 for cancelling a pick of 5.
                var passQty = CommonMethod.GetDecValue(pickNew.OTRANSFER_QTY);
                _invTransRecord.ExecuteSpInventory(_unitofWorkWrap.UnitOfWork, pickNew, nameof(inv_otransfer_opick_detail), isCancel ? "N" : "Y",
                    InvOperationType.TransferConfirm, passQty, updateSql: _unitofWorkWrap.ExecuteSql,
                    invLot: _invLots?.FirstOrDefault(n => n.LOT == pick.LOT), inventoryExecuteType: inventoryExecuteType,
                    toLocation: _locations?.FirstOrDefault(n => n.LOC == pick.TO_LOC));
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
        /// Cancelled or Closed lines are rejected first whatever the list holds. An empty status
        /// list then accepts any other status; otherwise the error names each allowed status
        /// through _sysCode.
        /// </summary>
        public void CheckDetailStatus(params int[] status)
        {
            if (Detail.OTRANSFER_STATUS_SC.Equals(CommonStatus.Cancelled) || Detail.OTRANSFER_STATUS_SC.Equals(CommonStatus.Closed))
            {
                throw new BusinessException(string.Format(C.R("Processor_Inv_000013"), Order.OTRANSFER_ID));
            }
            if (status.Length > 0 && !status.Contains(Detail.OTRANSFER_STATUS_SC))
            {
                throw new BusinessException(string.Format(C.R("Processor_Inv_000014"), Detail.OTRANSFER_ID + Detail.LINE_ID.ToString(), string.Join(",", status.Select(n => _sysCode.GetDetailName(n.ToString())))));
            }
        }

        private void CancelPicks(List<inv_otransfer_opick_detail> picks, List<inv_trans> invTrans)
        {
            picks.ForEach(f =>
            {
                // Sets status New before recording, so the cancel transaction and the later update
                // both see the pick returned to New.
                f.OTRANSFER_STATUS_SC = InvOtransferStatus.New;
                // Target lots are found by TO_LOT in the list given to SetLotAttribute, because
                // Cancel does not build them.
                _invTransRecord.SaveCancelOtransferInvTrans(_unity, _unitofWorkWrap.UnitOfWork, f, _lotAttributes.FirstOrDefault(n => n.LOT == f.LOT), _toLotAttributes.FirstOrDefault(n => n.LOT == f.TO_LOT), invTrans, _isEnableUnitWorkWrap);
            });
        }

        /// <summary>
        /// 执行库存变更及交易记录生成
        /// </summary>
        private void ExecuteInvAndTran(List<inv_otransfer_opick_detail> picks)
        {
            picks.ForEach(f =>
            {
                // Status is set before the transaction is written and before Exceute saves the
                // pick.
                f.OTRANSFER_STATUS_SC = InvOtransferStatus.Confirmed;
                // The source lot comes from _lotAttributes and the target lot from the lots
                // BuildToLot just collected, matched by the TO_LOT set in FillingPick.
                _invTransRecord.SaveOtransferInvTrans(_unity, _unitofWorkWrap.UnitOfWork, f, _lotAttributes.FirstOrDefault(n => n.LOT == f.LOT), _toLotAttributes.FirstOrDefault(n => n.LOT == f.TO_LOT), LoginUser.UserID, otransferqty: CommonMethod.GetDecValue(f.OTRANSFER_QTY), _unitofWorkWrap: _unitofWorkWrap, relatedData: relatedData);
            });
        }
    }
}
