/*
 * Reads and changes lpn_detail rows, which are the unit lines of cases and pallets. List queries
 * map rows to DTOs. Bulk updaters reassign pallet ids or shipping orders and then commit, and
 * Create and Edit validate one edited line before saving it. Create and Edit first store their DTO
 * in _editDto, which every private check reads, so the checks only work after SetEditDto. Once
 * SetLpnDetail has supplied a list, Edit and the status checks search that list instead of the
 * database. Updaters that take a work context resolve their repository and unit of work from it
 * rather than using the injected ones.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.BaseData;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.Service.TaskPerformance
{
    public class InvLpnDetailService : BaseService, IInvLpnDetailService
    {
        private BaseDataServiceEx _baseDataEx;
        private UnitOfWork<scmwmsContext> _unitofWork;
        private CrudRepositoryBase _crud;
        private IWmsWorkContext _unity;
        UdfMethod _udfmethod;
        private UnitOfWorkWrap<scmwmsContext> _unitofWorkWrap;
        /// <summary>
        /// In-memory rows set by SetLpnDetail; while non-null they replace database lookups in Edit
        /// and IsInvaildData for the rest of this instance's life.
        /// </summary>
        List<lpn_detail> _details;
        /// <summary>
        /// DTO of the current Create or Edit call, shared by the private check methods.
        /// </summary>
        LpnDetailEditDTO _editDto;

        public InvLpnDetailService(IWmsWorkContext unity, BaseDataServiceEx baseDataEx, CrudRepositoryBase crud, UnitOfWork<scmwmsContext> unitofWork, UnitOfWorkWrap<scmwmsContext> unitofWorkWrap, UdfMethod udfmethod)
        {
            this._unity = unity;
            this._baseDataEx = baseDataEx;
            this._crud = crud;
            this._unitofWork = unitofWork;
            this._unitofWorkWrap = unitofWorkWrap;
            this._udfmethod = udfmethod;
        }

        /// <summary>
        /// Fills the model through the shared helper with this work context, then through the base
        /// service, in that order.
        /// </summary>
        public void AutoFillModelData<T>(T oraModel)
        {
            CommonMethod.AutoFillModelData<T>(oraModel, this._unity, false, true);
            base.AutoFillModelData((object)oraModel);
        }

        public List<LpnDetailListQueryDTO> GetLpnDetailListByParam(SearchParameters searchParameters)
        {
            return this._baseDataEx.GetQueryModeList<lpn_detail, LpnDetailListQueryDTO>(searchParameters, "", null);
        }

        public List<LpnDetailListQueryDTO> GetVLpnDetailListByParam(SearchParameters searchParameters)
        {
            return this._baseDataEx.GetQueryModeList<v_lpn_detail, LpnDetailListQueryDTO>(searchParameters, "", null);
        }

        /// <summary>
        /// Matches the given ids against TO_CASE_ID; an empty id list or no matches yields an empty
        /// list, never null.
        /// </summary>
        public List<LpnDetailListQueryDTO> GetLpnDetailListByCaseId(List<string> csIds)
        {
            var res = new List<LpnDetailListQueryDTO>();
            var datas = this._crud.GetByQuery<lpn_detail>(s => csIds.Contains(s.TO_CASE_ID));
            if (datas != null && datas.Count > 0)
            {
                foreach (var item in datas)
                {
                    var viewDto = WmsAutoMapper.Mapper.Map<lpn_detail, LpnDetailListQueryDTO>(item, new LpnDetailListQueryDTO());
                    res.Add(viewDto);
                }
            }
            return res;
        }

		public List<LpnDetailListQueryDTO> GetLpnDetailListByToLpnId(List<string> toLpnId)
        {
            var res = new List<LpnDetailListQueryDTO>();
            var datas = this._crud.GetByQuery<lpn_detail>(s => toLpnId.Contains(s.TO_LPN_ID));
            if (!datas.IsEmpty())
            {
                foreach (var item in datas)
                {
                    var viewDto = WmsAutoMapper.Mapper.Map<lpn_detail, LpnDetailListQueryDTO>(item, new LpnDetailListQueryDTO());
                    res.Add(viewDto);
                }
            }
            return res;
        }

        /// <summary>
        /// All lines of one external receipt get the same newly generated LPN_ID, so they end up on
        /// one pallet.
        /// </summary>
        public void UpdateLpnDetail(string ExterReceiptId)
        {
            if (!string.IsNullOrEmpty(ExterReceiptId))
            {
                var datas = this._crud.GetByQuery<lpn_detail>(s => s.RECEIPT_EXTERNAL_ID == ExterReceiptId);
                if (datas != null && datas.Count > 0)
                {
                    // A number is drawn only when matching lines exist, so an empty receipt
                    // consumes no LPN_ID.
                    var lpnid = NextNumGenService.GetInstance().GenNextNumStr("LPN_ID");
                    datas.ForEach(s =>
                    {
                        s.TO_LPN_ID = lpnid;
                    });
                    // Commits through the injected unit of work, unlike the context-taking
                    // updaters below.
                    this._unitofWork.Commit();
                }

            }
        }

        /// <summary>
        /// Each pallet line counts as one unit. The whole pallet (isPalletRecciving) gives every
        /// line that has no shipping order yet to the order; otherwise the first qty such lines.
        /// Saved through the given work context.
        /// </summary>
        public void UpdateLpnDetailShippOrderId(string toLpnId, string shippOrderId, decimal qty, bool IsPalletRecciving, IWmsWorkContext _unity)
        {
            if (string.IsNullOrEmpty(toLpnId))
            {
                return;
            }
            var crud = _unity.Resolve<CrudRepositoryBase>();
            // Null and empty-string SHIPPING_ORDER_ID both count as free, so lines cleared by
            // ClearLpnDetailShippOrderId become assignable again; ordering by CASE_ID makes the
            // partial pick repeatable.
            var freeLines = crud.GetQueryableByQuery<lpn_detail>(s => s.TO_LPN_ID == toLpnId && (s.SHIPPING_ORDER_ID == null || s.SHIPPING_ORDER_ID == ""))
                .OrderBy(s => s.CASE_ID).ToList();
            // The quantity is rounded up to whole lines, e.g. qty 2.3 becomes 3 lines and qty 0
            // takes none; decimal.ToInt32 throws OverflowException beyond the int range.
            var lines = IsPalletRecciving ? freeLines : freeLines.Take(decimal.ToInt32(Math.Ceiling(qty))).ToList();
            // Returning here skips the commit when nothing changes.
            if (lines.Count == 0)
            {
                return;
            }
            lines.ForEach(s => s.SHIPPING_ORDER_ID = shippOrderId);
            _unity.Resolve<UnitOfWork<scmwmsContext>>().Commit();
        }

        /// <summary>
        /// Frees the pallet's lines of this sku from the shipping order again.
        /// </summary>
        public void ClearLpnDetailShippOrderId(string toLpnId, string skuId, string shippingOrderId, IWmsWorkContext _unity)
        {
            if (string.IsNullOrEmpty(toLpnId))
            {
                return;
            }
            var crud = _unity.Resolve<CrudRepositoryBase>();
            // Only lines that match pallet, sku and this exact order are released, so other orders
            // on the same pallet stay untouched.
            var lines = crud.GetByQuery<lpn_detail>(s => s.TO_LPN_ID == toLpnId && s.SKU_ID == skuId && s.SHIPPING_ORDER_ID == shippingOrderId);
            if (lines.Count == 0)
            {
                return;
            }
            // Writes an empty string rather than null, which the free-line filter above still
            // accepts.
            lines.ForEach(s => s.SHIPPING_ORDER_ID = string.Empty);
            _unity.Resolve<UnitOfWork<scmwmsContext>>().Commit();
        }

        /// <summary>
        /// Puts qty lines of the case (one unit each) onto the pallet toCaseId (their TO_LPN_ID,
        /// which GetLpnDetailListByToLpnId looks up).
        /// </summary>
        public void UpdateLpnDetailToLpnId(string caseId, string toCaseId, decimal qty, IWmsWorkContext _unity)
        {
            var crud = _unity.Resolve<CrudRepositoryBase>();
            // Lines already on the target are excluded, so repeated calls move further lines; e.g.
            // a case with 5 lines, 2 already moved, and qty 2 moves the next 2 by GUID order.
            var lines = crud.GetQueryableByQuery<lpn_detail>(s => s.CASE_ID == caseId && s.TO_LPN_ID != toCaseId)
                .OrderBy(s => s.GUID).Take(decimal.ToInt32(Math.Ceiling(qty))).ToList();
            if (lines.Count == 0)
            {
                return;
            }
            lines.ForEach(s => s.TO_LPN_ID = toCaseId);
            _unity.Resolve<UnitOfWork<scmwmsContext>>().Commit();
        }

        public List<LpnDetailQueryDTO> SearchLpnDetails(SearchParameters searchParameters)
        {
            return this._baseDataEx.GetQueryModeList<lpn_detail, LpnDetailQueryDTO>(searchParameters);
        }

        #region 新增或编辑明细balabala

        private void SetEditDto(LpnDetailEditDTO editDto)
        {
            _editDto = editDto;
        }

        /// <summary>
        /// Owner, sku and a positive quantity must be present before any database check runs.
        /// </summary>
        private void CheckRequest()
        {
            if (string.IsNullOrEmpty(_editDto.OWNER_ID))
            {
                throw new BusinessException(C.R("InvLpnDetailService_00001").FormatStr(C.R("OWNER_ID")));
            }
            if (string.IsNullOrEmpty(_editDto.SKU_ID))
            {
                throw new BusinessException(C.R("InvLpnDetailService_00001").FormatStr(C.R("SKU_ID")));
            }
            if (_editDto.QTY <= 0)
            {
                throw new BusinessException(C.R("InvLpnDetailService_00002").FormatStr(C.R("QTY")));
            }
        }
        private void CheckSku()
        {
            // The sku must exist for the same owner; the second argument is passed through to the
            // repository lookup.
            if (_crud.Get<sku>(n => n.OWNER_ID == _editDto.OWNER_ID && n.SKU_ID == _editDto.SKU_ID, true) == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("SKU_ID"), _editDto.SKU_ID));
            }
        }

        /// <summary>
        /// Only DTOs in the Created status may be saved.
        /// </summary>
        private void CheckDtoStatus()
        {
            if (_editDto.STATUS != LpnDetailStatus.Created.Ordinal())
            {
                throw new BusinessException(C.R("InvLpnDetailService_00005"));
            }
        }

        private void CheckExistDetailStatus(lpn_detail detail)
        {
            if (detail.STATUS != LpnDetailStatus.Created.Ordinal())
            {
                throw new BusinessException(C.R("InvLpnDetailService_00005"));
            }
        }

        /// <summary>
        /// Check order: required fields, sku existence, DTO status, then the case-level status
        /// conflict; any failure throws BusinessException before anything is inserted.
        /// </summary>
        public string Create(LpnDetailEditDTO editDto)
        {
            SetEditDto(editDto);

            CheckRequest();
            CheckSku();

            CheckDtoStatus();
            CreateCheckLpnDetailStatus();
            // The GUID is set on the DTO before mapping so the model carries it and the same value
            // is returned.
            editDto.GUID = CommonMethod.GenerateGUID();
            var model = new lpn_detail();
            WmsAutoMapper.Mapper.Map(editDto, model);

            this.AutoFillModelData(model);
            _crud.Insert(model);

            this._unitofWorkWrap.Commit();

            return editDto.GUID;
        }

        public void Edit(LpnDetailEditDTO editDto)
        {
            SetEditDto(editDto);

            // Looks the row up in the supplied list when one is set, otherwise loads it by GUID
            // from the database.
            var model = _details == null
                ? _crud.GetByID<lpn_detail>(editDto.GUID)
                : _details.FirstOrDefault<lpn_detail>(n => n.GUID == editDto.GUID);

            CheckRequest();
            CheckSku();
            CheckDtoStatus();
            // The stored row must still be Created, in addition to the incoming DTO.
            CheckExistDetailStatus(model);

            EditCheckLpnDetailStatus();

            // Mapping onto the tracked model is what the commit then saves; no explicit update
            // call is made.
            WmsAutoMapper.Mapper.Map(editDto, model);

            this.AutoFillModelData(model);
            this._unitofWorkWrap.Commit();
        }

        private void EditCheckLpnDetailStatus()
        {
            // Editing is refused once any line of the same case is ConsoleCanceled.
            var status = new List<int> { LpnDetailStatus.ConsoleCanceled.Ordinal() };

            if (IsInvaildData(status))
            {
                throw new BusinessException(C.R("InvLpnDetailService_00006").FormatStr(_editDto.CASE_ID));
            }
        }

        private void CreateCheckLpnDetailStatus()
        {
            // Creating is refused when the case already has a Created or ConsoleCanceled line,
            // e.g. a case holding one Created line rejects a second insert.
            var status = new List<int> { LpnDetailStatus.Created.Ordinal(), LpnDetailStatus.ConsoleCanceled.Ordinal() };

            if (IsInvaildData(status))
            {
                throw new BusinessException(C.R("InvLpnDetailService_00007").FormatStr(_editDto.CASE_ID));
            }
        }

        /// <summary>
        /// True if any line of _editDto.CASE_ID has one of the given statuses, searched in _details
        /// when set, otherwise in the database.
        /// </summary>
        private bool IsInvaildData(List<int> invaildStatus)
        {
            var query = _details == null
                ? _crud.GetQueryableByQuery<lpn_detail>(n => n.CASE_ID == _editDto.CASE_ID && invaildStatus.Contains(n.STATUS))
                : _details.AsQueryable<lpn_detail>().Where(n => n.CASE_ID == _editDto.CASE_ID && invaildStatus.Contains(n.STATUS));

            return query.Any();
        }

        #endregion 新增或编辑明细balabala

        /// <summary>
        /// Passing null switches lookups back to the database.
        /// </summary>
        public void SetLpnDetail(List<lpn_detail> details)
        {
            _details = details;
        }
    }
}
