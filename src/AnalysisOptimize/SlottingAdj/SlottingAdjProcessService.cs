/*
 * Manages a slotting adjustment order: its header (slotting_adj), its lines (slotting_adj_detail)
 * and its process steps (slotting_adj_status). It covers create, edit, add/edit/delete lines, set
 * a line's target location, confirm, close and delete, each guarded by the Check* methods. It also
 * suggests empty piece locations for lines without a target location, and offers paged searches
 * for new SKUs and piece locations. Init registers an order id with _relatedData. The Order,
 * Details, Process and MaxLineId properties then load lazily through it and stay cached until
 * Reset. The status moves New to Started (Confirm) to Done (Close), and Close is also allowed
 * straight from New.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using AutoMapper;
using Quantum.Framework;
using Quantum.Framework.WebApp;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api.Slotting;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.MessageObj;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Repository;
using Utility = SCM.WMS7.Service.Common.Utility;

namespace SCM.WMS7.Service.AnalysisOptimize.SlottingAdj
{
    public class SlottingAdjProcessService : ISlottingAdjProcessService
    {
        /// <summary>
        /// Holds line rows inserted temporarily but not yet among the order's details;
        /// GenerateLineId counts them so new line ids don't collide with them.
        /// </summary>
        private ITemporaryInsertData<slotting_adj_detail> _temporaryInsertDataSort;
        /// <summary>
        /// Registered with the order's SLOTTING_EXTERNAL_ID in SuggestPieceLocs; its details and
        /// replenishment settings decide whether the first suggestion pass runs.
        /// </summary>
        private ISkuPieceLocOptimizeAdjRelatedData _skuPieceRelatedData;
        private IWmsWorkContext _unity;
        private CrudRepositoryBase _repo;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public SlottingAdjProcessService(IWmsWorkContext unity, CrudRepositoryBase repo)
        {
            this._unity = unity;
            this._repo = repo;
            this._temporaryInsertDataSort = unity.Resolve<ITemporaryInsertData<slotting_adj_detail>>();
            this._skuPieceRelatedData = unity.Resolve<ISkuPieceLocOptimizeAdjRelatedData>();
            this._relatedData = unity.Resolve<ISlottingAdjRelatedData>();
            this._repository = unity.Resolve<ISlottingAdjRepository>();
            this._detailRepository = unity.Resolve<ISlottingAdjDetailRepository>();
            this._statusRepository = unity.Resolve<ISlottingAdjStatusRepository>();
            this._ownerInfo = unity.Resolve<CacheOwnerInfo>();
            this._locationInfo = unity.Resolve<CacheLocationData>();
        }
        /// <summary>
        /// Per-order loader registered by Init; every check and lazy property reads the order,
        /// lines and process through it.
        /// </summary>
        private ISlottingAdjRelatedData _relatedData;
        private ISlottingAdjRepository _repository;
        private ISlottingAdjDetailRepository _detailRepository;
        private ISlottingAdjStatusRepository _statusRepository;
        private CacheOwnerInfo _ownerInfo;
        private CacheLocationData _locationInfo;

        /// <summary>
        /// Cached per-order state, cleared together by Reset whenever Init switches to a different
        /// order.
        /// </summary>
        private slotting_adj _order;
        /// <summary>
        /// Selects which process row CurrentProcess returns, so each caller sets it before
        /// UpdateStatus.
        /// </summary>
        private int _currStep;
        private List<slotting_adj_detail> _details;
        private List<slotting_adj_status> _process;
        private decimal? _maxLineId;

        private void CheckRequired(SlottingAdjEditDTO entity)
        {
            // Area and zone are both required; AddSuggestLocs later splits ZONE_ID on commas to
            // find candidate locations.
            if (string.IsNullOrWhiteSpace(entity.AREA_ID)) throw new BusinessException(string.Format(C.R("[{0}],不能为空"), nameof(entity.AREA_ID)));
            if (string.IsNullOrWhiteSpace(entity.ZONE_ID)) throw new BusinessException(string.Format(C.R("[{0}],不能为空"), nameof(entity.ZONE_ID)));
        }

        private void CheckDetailRequired(SlottingAdjDetailEditDTO entity)
        {
            if (string.IsNullOrWhiteSpace(entity.OWNER_ID)) throw new BusinessException(string.Format(C.R("[{0}],不能为空"), nameof(entity.OWNER_ID)));
            if (string.IsNullOrWhiteSpace(entity.SKU_ID)) throw new BusinessException(string.Format(C.R("[{0}],不能为空"), nameof(entity.SKU_ID)));
        }

        private void CheckExists()
        {
            // Order loads lazily, so this is also the first read of the header registered by Init.
            if (Order == null) throw new BusinessException(string.Format(C.R("Slotting调整单:[{0}],不存在或已删除"), _relatedData.OrderId));
        }

        private void CheckOrderStatusIsNew()
        {
            if (Order.SLOTTING_ADJ_STATUS.IsNotIn(SlottingAdjStatus.New.Ordinal()))
                throw new BusinessException(string.Format(C.R("Slotting调整单:[{0}],状态非开放"), _relatedData.OrderId));
        }

        private void CheckOrderStatusIsCanClose()
        {
            // An order can be closed from New or Started; only Done (or any other status) is
            // refused.
            var closeOrderRawStatus = new[] {SlottingAdjStatus.New.Ordinal(), SlottingAdjStatus.Started.Ordinal()};
            if (Order.SLOTTING_ADJ_STATUS.IsNotIn(closeOrderRawStatus))
            {
                var sysCode = new SysCodeSetting("SlottingAdjStatus", _unity);
                // The message lists the display names of both allowed statuses, looked up in the
                // SlottingAdjStatus sys codes.
                throw new BusinessException(C.R("Slotting调整单[{0}]状态不是[{1}]").FormatStr(Order.SLOTTING_ADJ_ID, closeOrderRawStatus.Select(n => sysCode.GetDetailName(n.ToString())).Plain()));
            }
        }

        private void CheckOrderStatusIsClosed()
        {
            if (Order.SLOTTING_ADJ_STATUS.IsNotIn(SlottingAdjStatus.Done.Ordinal()))
                throw new BusinessException(string.Format(C.R("Slotting调整单:[{0}],已关闭"), _relatedData.OrderId));
        }

        private void CheckDetailExists(string guid)
        {
            // Looks the line up by GUID within the registered order, not by a global id.
            if (_relatedData.GetDetail(guid) == null) throw new BusinessException(string.Format(C.R("Slotting调整单:[{0}],明细:[{1}]不存在或已删除"), _relatedData.OrderId, guid));
        }

        private void CheckDetailStatusIsNew(string guid)
        {
            if (_relatedData.GetDetail(guid).SLOTTING_ADJ_STATUS.IsNotIn(SlottingAdjStatus.New.Ordinal()))
                throw new BusinessException(string.Format(C.R("Slotting调整单:[{0}],明细:[{1}]状态非开放"), _relatedData.OrderId, guid));
        }

        private void CheckSkuExists(SlottingAdjDetailEditDTO entity)
        {
            // Validates owner and SKU against the cached owner data, not the database.
            if (_ownerInfo.GetSku(entity.OWNER_ID, entity.SKU_ID) == null) throw new BusinessException(string.Format(C.R("货主:[{0}],货品:[{1}]不存在或已删除"), entity.OWNER_ID, entity.SKU_ID));
        }

        private void CheckToLocExists(string locId)
        {
            // The location cache reads the location by the id registered just before;
            // GetLocation() with no argument depends on this order of calls.
            _locationInfo.Register(locId);
            if (_locationInfo.GetLocation() == null) throw new BusinessException(string.Format(C.R("{0}[{1}]不存在"), C.R("LOC"), locId));
        }

        private void CheckLocIsSame(SlottingAdjDetailEditDTO entity)
        {
            // A line with no original LOC, such as a brand-new placement, is never compared;
            // otherwise the match ignores case, so "a01" equals "A01".
            if (entity.LOC.IsNotNullOrEmpty() && entity.LOC.Equals(entity.TO_LOC, StringComparison.OrdinalIgnoreCase))
                throw new BusinessException(string.Format(C.R("原始货位{0}与调整后货位[{1}]相同"), entity.LOC, entity.TO_LOC));
        }

        private void CheckLocIsSame(string guid, string toLoc)
        {
            var detail = _relatedData.GetDetail(guid);
            // Same rule as the DTO overload, but reads the original LOC from the stored line.
            if (detail.LOC.IsNotNullOrEmpty() && detail.LOC.Equals(toLoc, StringComparison.OrdinalIgnoreCase))
                throw new BusinessException(string.Format(C.R("原始货位{0}与调整后货位[{1}]相同"), detail.LOC, toLoc));
        }

        private void CheckSkuInfoIsChange(SlottingAdjDetailEditDTO entity)
        {
            var detail = _relatedData.GetDetail(entity.GUID);
            // Owner and SKU of an existing line can't change; the comparison ignores case, so only
            // a real change of value is refused.
            if (!entity.OWNER_ID.Equals(detail.OWNER_ID, StringComparison.OrdinalIgnoreCase)
                || !entity.SKU_ID.Equals(detail.SKU_ID, StringComparison.OrdinalIgnoreCase))
            {
                throw new BusinessException(C.R("不允许修改明细货品信息"));
            }
        }

        private void CheckOrderDetail(string guid)
        {
            CheckDetailExists(guid);
            CheckDetailStatusIsNew(guid);
        }

        private void CheckDetailSkuIsExisted(SlottingAdjDetailEditDTO entity)
        {
            // Owner plus SKU must be unique within the order; this match is exact and
            // case-sensitive.
            if (Details.Any(x => x.OWNER_ID == entity.OWNER_ID && x.SKU_ID == entity.SKU_ID))
                throw new BusinessException(string.Format(C.R("货主:[{0}],货品:[{1}]已存在"), entity.OWNER_ID, entity.SKU_ID));
        }

        private void CheckDetailLocIsExisted(SlottingAdjDetailEditDTO entity)
        {
            // A target location may be used by only one line; blank TO_LOC values never conflict,
            // and the line's own GUID is skipped so re-saving a line passes. Example: line A holds
            // L1 and line B has none; editing A to L1 passes, while editing B to L1 throws.
            if (Details.Any(x => !string.IsNullOrEmpty(x.TO_LOC) && x.TO_LOC == entity.TO_LOC && x.GUID != entity.GUID))
                throw new BusinessException(string.Format(C.R("货位:[{0}]已存在"), entity.TO_LOC));
        }

        private void CheckDetailLocIsExisted(string guid, string toLoc)
        {
            // GUID-based overload used by UpdateToLoc, with the same rule.
            if (Details.Any(x => !string.IsNullOrEmpty(x.TO_LOC) && x.TO_LOC == toLoc && x.GUID != guid))
                throw new BusinessException(string.Format(C.R("货位:[{0}]已存在"), toLoc));
        }

        public slotting_adj Order
        {
            get
            {
                // Only a non-null result is cached; a missing order is re-queried on every access.
                if (_order == null) _order = _relatedData.GetOrder();

                return _order;
            }
        }

        public List<slotting_adj_detail> Details
        {
            get
            {
                if (_details == null) _details = _relatedData.GetDetails();
                return _details;
            }
        }

        public slotting_adj_status CurrentProcess
        {
            // First throws if no process row has STATUS equal to _currStep, so the step set by the
            // caller must exist in the generated process.
            get { return Process.First(n => n.STATUS == _currStep); }
        }

        public List<slotting_adj_status> Process
        {
            get
            {
                if (_process == null) _process = _relatedData.GetAllProcess();

                return _process;
            }
        }

        private decimal MaxLineId
        {
            get
            {
                // Computed once per order from stored and temporary lines; GenerateDetails then
                // advances the cached value itself.
                if (!_maxLineId.HasValue) _maxLineId = GenerateLineId();
                return _maxLineId.GetDecValue();
            }
        }

        public void Init(string id)
        {
            Init(Get(id));
        }

        public void Init(slotting_adj order)
        {
            // Re-initialising with the same order id keeps the caches; a different or null order
            // clears them and registers the new id (or null).
            if (order != null && _order != null && order.SLOTTING_ADJ_ID == _order.SLOTTING_ADJ_ID) return;

            Reset();
            _order = order;
            _relatedData.Register(_order?.SLOTTING_ADJ_ID);
        }

        private void Reset()
        {
            _order = null;
            _details = null;
            _process = null;
            _maxLineId = null;
        }

        public string Create(SlottingAdjEditDTO entity)
        {
            // Set first because UpdateStatus stamps the process row matching this step.
            _currStep = SlottingAdjStatus.New.Ordinal();
            CheckRequired(entity);
            // The order id comes from the "SLOTTING_ADJ" number sequence for the current
            // warehouse.
            entity.SLOTTING_ADJ_ID = NextNumGenService.GetInstance().GenNextNumStr("SLOTTING_ADJ", CommonMethod.GetWh(_unity));
            entity.SLOTTING_ADJ_STATUS = SlottingAdjStatus.New.Ordinal();
            _order = WmsAutoMapper.Mapper.Map<SlottingAdjEditDTO, slotting_adj>(entity);

            // A new header has no lines yet; CreateDetail recalculates the count.
            _order.SKU_COUNT = 0;
            // The process rows must exist before UpdateStatus, which stamps the New row with the
            // user and times.
            _process = GenerateProcessStatus(entity);
            UpdateStatus();
            // Header first, then all its process rows in one batch.
            _repository.Insert(Order);
            _statusRepository.BatchInsert(Process);
            return Order.SLOTTING_ADJ_ID;
        }

        public void Edit(SlottingAdjEditDTO entity)
        {
            CheckRequired(entity);
            CheckExists();
            CheckOrderStatusIsNew();
            // Maps the DTO onto a freshly loaded header rather than the cached one, and caches the
            // result for the update.
            _order = WmsAutoMapper.Mapper.Map(entity, _relatedData.GetOrder());
            _repository.Update(Order);
        }

        public void CreateDetail(SlottingAdjDetailEditDTO detailEntity)
        {
            CheckExists();
            CheckOrderStatusIsNew();
            CheckDetailRequired(detailEntity);
            // The checks run from cheap field checks to lookups: order state, required fields,
            // same-location, SKU existence, then uniqueness of SKU and target location within the
            // order.
            CheckLocIsSame(detailEntity);
            CheckSkuExists(detailEntity);
            CheckDetailSkuIsExisted(detailEntity);
            CheckDetailLocIsExisted(detailEntity);
            SetDefault(detailEntity);

            var item = GenerateDetails(detailEntity);
            // When the order has no lines yet, the cached list is replaced with a new one holding
            // just this line.
            if (Details.IsEmpty())
                _details = new List<slotting_adj_detail> {item};
            else
                _details.Add(item);

            // Counts distinct SKU_ID values across lines, ignoring owner. Example: lines (O1,S1),
            // (O2,S1), (O1,S2) give 2.
            _order.SKU_COUNT = Details.Select(x => x.SKU_ID).Distinct().Count();

            _detailRepository.Insert(item);
            // The header is updated too, so the new SKU_COUNT is stored.
            _repository.Update(Order);
        }

        public void EditDetail(SlottingAdjDetailEditDTO detailEntity)
        {
            CheckDetailRequired(detailEntity);
            CheckExists();
            CheckOrderStatusIsNew();
            CheckOrderDetail(detailEntity.GUID);

            // Unlike CreateDetail, this also requires the target location to exist in the location
            // cache.
            CheckSkuInfoIsChange(detailEntity);
            CheckLocIsSame(detailEntity);
            CheckSkuExists(detailEntity);
            CheckToLocExists(detailEntity.TO_LOC);
            CheckDetailLocIsExisted(detailEntity);
            SetDefault(detailEntity);

            // Maps the DTO onto the stored line, keeping the fields the DTO doesn't map.
            var detail = WmsAutoMapper.Mapper.Map(detailEntity, _relatedData.GetDetail(detailEntity.GUID));
            _detailRepository.Update(detail);
        }

        public void UpdateToLoc(UpdateSlottingAdjDetailToLocDTO item)
        {
            CheckExists();
            CheckOrderStatusIsNew();
            CheckOrderDetail(item.GUID);
            // Only the target location changes here, so only the location rules are checked.
            CheckLocIsSame(item.GUID, item.TO_LOC);
            CheckToLocExists(item.TO_LOC);
            CheckDetailLocIsExisted(item.GUID, item.TO_LOC);

            var detail = _relatedData.GetDetail(item.GUID);
            // Applies the DTO's values onto the stored line through Extend before saving.
            detail.Extend(item);
            _detailRepository.Update(detail);
        }

        public void Delete()
        {
            CheckExists();
            CheckOrderStatusIsNew();
            // Removes the header and its process rows; only New orders may be deleted.
            _repository.Delete(Order);
            _statusRepository.BatchDelete(Process);
        }

        public void DeleteDetail(string guid)
        {
            CheckExists();
            CheckOrderStatusIsNew();
            // The line must exist and still be New before it can be removed.
            CheckOrderDetail(guid);

            var detail = _relatedData.GetDetail(guid);
            _order.SKU_COUNT = Details.Select(x => x.SKU_ID).Distinct().Count();
            _detailRepository.Delete(detail);
        }

        public void Close()
        {
            // Done is the step stamped by UpdateStatus below.
            _currStep = SlottingAdjStatus.Done.Ordinal();
            CheckExists();
            CheckOrderStatusIsCanClose();
            // Every line and the header take the Done status, then are saved in one detail batch
            // and one header update.
            foreach (var item in Details) item.SLOTTING_ADJ_STATUS = _currStep;
            _order.SLOTTING_ADJ_STATUS = _currStep;
            UpdateStatus();
            _detailRepository.BatchUpdate(Details);
            _repository.Update(Order);
        }

        /// <summary>
        /// Moves a New order and its lines to Started, stamping the Started step (Close then ends
        /// it).
        /// </summary>
        public void Confirm()
        {
            // Set before the checks because UpdateStatus picks the Started process row by this
            // value.
            _currStep = SlottingAdjStatus.Started.Ordinal();
            CheckExists();
            CheckOrderStatusIsNew();
            foreach (var item in Details) item.SLOTTING_ADJ_STATUS = _currStep;
            _order.SLOTTING_ADJ_STATUS = _currStep;
            UpdateStatus();
            _detailRepository.BatchUpdate(Details);
            _repository.Update(Order);
        }

        public List<SuggestPieceLocsDTO> SuggestPieceLocs(string id)
        {
            // Loads and registers the order by id; the piece-location adjustment data is then
            // keyed by the order's SLOTTING_EXTERNAL_ID.
            Init(id);
            _skuPieceRelatedData.Register(_order.SLOTTING_EXTERNAL_ID);
            // Registers every original and target location in the cache, so
            // GetDefaultSuggestPieceLocs can read each TO_LOC without further lookups.
            PreLoad(_relatedData.GetDetails());

            // Lines that already have a target location are returned as they are; only lines with
            // an empty TO_LOC get new suggestions, appended after them.
            var suggestPieceLocInfos = GetDefaultSuggestPieceLocs();
            var needSuggestPieceLocDetails = _relatedData.GetDetails().Where(w => string.IsNullOrEmpty(w.TO_LOC)).ToList();
            suggestPieceLocInfos.AddRange(SuggestSkuPieceLocs(needSuggestPieceLocDetails));
            return suggestPieceLocInfos;
        }

        private List<SuggestPieceLocsDTO> SuggestSkuPieceLocs(List<slotting_adj_detail> needSuggestPieceLocDetails)
        {
            var suggestPieceLocInfos = new List<SuggestPieceLocsDTO>();
            var pieceLocEmptyLocs = new List<string>();
            // First pass, only when the piece-location adjustment has both details and
            // replenishment settings. Its candidate pool is the replenishment locations of that
            // adjustment's SKUs minus the NEW_LOC of each replenishment setting.
            if (IsExistSkuPieceLocOptimizeAdj)
            {
                var pieceDetails = _skuPieceRelatedData.GetDetails();
                var replenishmentSetting = new HashSet<string>(_skuPieceRelatedData.GetReplenishmentSettings().Select(s => s.NEW_LOC));

                pieceLocEmptyLocs = GetSkuReplenishmentLocs(pieceDetails).Except(replenishmentSetting).ToList();
                AddSuggestLocs(needSuggestPieceLocDetails, suggestPieceLocInfos, pieceLocEmptyLocs, true);
            }


            // Second pass for lines still unmatched; it uses locations outside the pool, or any
            // location when the first pass didn't run and the pool is empty.
            var guIds = new HashSet<string>(suggestPieceLocInfos.Select(s => s.GuId));
            var notMatchAdjDetail = needSuggestPieceLocDetails.Where(w => !guIds.Contains(w.GUID)).ToList();
            AddSuggestLocs(notMatchAdjDetail, suggestPieceLocInfos, pieceLocEmptyLocs, false);
            return suggestPieceLocInfos;
        }

        private void AddSuggestLocs(List<slotting_adj_detail> details, List<SuggestPieceLocsDTO> suggestLocInfos, List<string> pieceLocEmptyLocs, bool isIncludePieceLocEmptyLocs)
        {
            // Nothing to place means no location queries.
            if (!details.Any()) return;

            var abcs = new HashSet<string>(details.Select(s => s.ABC));
            var zoneIds = _relatedData.GetOrder().ZONE_ID.Split(',').ToHashSet();
            // Candidates lie in any of the order's comma-separated zones and have an ABC class
            // used by at least one of these lines.
            var locationData = _repo.GetQueryableByQuery<location>(l => zoneIds.Contains(l.ZONE_ID) && abcs.Contains(l.LOC_ABC_SC));
            // The flag switches the pool between "only these" (first pass) and "all but these"
            // (second pass).
            var locations = locationData.Where(w => isIncludePieceLocEmptyLocs ? pieceLocEmptyLocs.Contains(w.LOC) : !pieceLocEmptyLocs.Contains(w.LOC)).ToList();

            var locationIds = locations.Select(s => s.LOC).ToList();
            var invSkuLoc = _repo.GetByQuery<inv_sku_loc>(x => locationIds.Contains(x.LOC), true, true);
            // A location holding any stock row with INV_QTY above zero is not offered.
            locations = locations.Where(w => !invSkuLoc.Any(a => a.LOC == w.LOC && a.INV_QTY > 0)).ToList();
            foreach (var detail in details)
            {
                // Rebuilt for each line so a location suggested to an earlier line, in either
                // pass, isn't offered again.
                var suggestLocs = suggestLocInfos.Select(s => s.Loc.LOC).ToList();
                // Each line gets the first free location with its own ABC class. Example: two A
                // lines and locations X(A), Y(A), Z(B) give X and Y; a third A line gets nothing
                // and is left out of the result.
                var location = locations.FirstOrDefault(f => f.LOC_ABC_SC == detail.ABC && !suggestLocs.Contains(f.LOC));
                if (location != null) suggestLocInfos.Add(new SuggestPieceLocsDTO {GuId = detail.GUID, Loc = location, SkuId = detail.SKU_ID, OwnerId = detail.OWNER_ID});
            }
        }


        private HashSet<string> GetSkuReplenishmentLocs(List<sku_piece_loc_optimize_adj_det> details)
        {
            // Reads replenishment rows with a location for the adjustment's SKU ids, then keys
            // them by owner plus SKU, keeping the first row for each pair.
            var skuReps = _repo.GetQueryableByQuery<sku_replenishment>(x => details.Select(d => d.SKU_ID).Contains(x.SKU_ID) && !string.IsNullOrEmpty(x.LOC), true).ToList()
                .GroupBy(x => new {x.OWNER_ID, x.SKU_ID}).ToDictionary(x => CommonMethod.GenerateUniqueKey(x.Key.OWNER_ID, x.Key.SKU_ID), x => x.First());
            // Returns the distinct replenishment locations of those details whose owner and SKU
            // pair has such a row; pairs without one add nothing.
            return details.Where(item => skuReps.ContainsKey(CommonMethod.GenerateUniqueKey(item.OWNER_ID, item.SKU_ID))).Select(item => skuReps[CommonMethod.GenerateUniqueKey(item.OWNER_ID, item.SKU_ID)].LOC).ToHashSet();
        }

        private bool IsExistSkuPieceLocOptimizeAdj
        {
            get
            {
                // True only when both the adjustment details and its replenishment settings are
                // non-empty.
                if (_skuPieceRelatedData.GetDetails().IsEmpty() || _skuPieceRelatedData.GetReplenishmentSettings().IsEmpty()) return false;
                return true;
            }
        }

        private void PreLoad(List<slotting_adj_detail> details)
        {
            // Takes each line's LOC and TO_LOC, drops empty ones and duplicates, and registers
            // them in one call.
            var locIds = details.SelectMany(detail => new[] {detail.LOC, detail.TO_LOC}).Where(loc => !string.IsNullOrEmpty(loc)).Distinct().ToList();
            _locationInfo.RegisterIds(locIds);
        }

        private List<SuggestPieceLocsDTO> GetDefaultSuggestPieceLocs()
        {
            // Lines with a target location already chosen, reported with their cached location.
            return _relatedData.GetDetails().Where(w => !string.IsNullOrEmpty(w.TO_LOC)).Select(s => new SuggestPieceLocsDTO
            {
                Loc = _locationInfo.GetLocation(s.TO_LOC),
                SkuId = s.SKU_ID,
                OwnerId = s.OWNER_ID,
                GuId = s.GUID
            }).ToList();
        }

        private decimal GenerateLineId()
        {
            var currentDetail = _relatedData.GetDetails();
            // Adds the temporary rows of this order so their line ids count toward the maximum.
            currentDetail.AddRange(_temporaryInsertDataSort.Query(a => a.SLOTTING_ADJ_ID == _relatedData.OrderId));

            // Highest line id plus one, or 1 when there are none, since the empty maximum is
            // decimal zero. Example: stored 1 and 2 with temporary 3 gives 4.
            return currentDetail.Select(x => x.LINE_ID).OrderByDescending(x => x).FirstOrDefault() + 1;
        }

        /// <summary>
        /// The new line of the order: next line id, a new GUID, status New.
        /// </summary>
        private slotting_adj_detail GenerateDetails(SlottingAdjDetailEditDTO detailEntity)
        {
            var item = WmsAutoMapper.Mapper.Map<SlottingAdjDetailEditDTO, slotting_adj_detail>(detailEntity);
            item.SLOTTING_ADJ_ID = Order.SLOTTING_ADJ_ID;
            item.GUID = Guid.NewGuid().ToString("N");
            item.LINE_ID = MaxLineId;
            // Advances the cached counter so the next line created by this instance gets the
            // following id, for example 4 then 5.
            _maxLineId = item.LINE_ID + 1;
            item.SLOTTING_ADJ_STATUS = SlottingAdjStatus.New.Ordinal();
            return item;
        }

        private void SetDefault(SlottingAdjDetailEditDTO detailEntity)
        {
            // Fills the name from the owner cache only when the caller left it empty; it stays
            // null if the SKU isn't cached.
            if (detailEntity.SKU_NAME.IsNullOrEmpty()) detailEntity.SKU_NAME = _ownerInfo.GetSku(detailEntity.OWNER_ID, detailEntity.SKU_ID)?.SKU_NAME;
        }

        private List<slotting_adj_status> GenerateProcessStatus(SlottingAdjEditDTO dto)
        {
            var processStatus = new List<slotting_adj_status>();
            // Takes the constant fields of SlottingAdjStatus in the order GetFields returns them.
            var types = typeof(SlottingAdjStatus).GetFields().Where(x => x.IsLiteral);
            var sysCodeSetting = new SysCodeSetting("SlottingAdjStatus", _unity);
            var seqNo = 10;
            foreach (var type in types)
            {
                // Constants whose name contains "Part" get no process row.
                if (type.Name.Contains("Part")) continue;

                // Each included value must have a SlottingAdjStatus sys-code detail, because the
                // row's STATUS and Chinese name come from it.
                var statusInfo = sysCodeSetting.GetDetail(((int) type.GetValue(type)).ToString());
                var slottingAdjStatus = new slotting_adj_status
                {
                    GUID = Guid.NewGuid().ToString("N"),
                    SLOTTING_ADJ_ID = dto.SLOTTING_ADJ_ID,
                    SEQ_NO = seqNo,
                    STATUS = int.Parse(statusInfo.SYS_CODE),
                    STATUS_NAME = statusInfo.SYS_CODE_DESCR_CH
                };
                processStatus.Add(slottingAdjStatus);
                // Sequence numbers run 10, 20, 30 and so on, in the same order as the rows.
                seqNo += 10;
            }

            return processStatus;
        }

        private void UpdateStatus(bool isCompleted = true)
        {
            var user = Utility.GetLoginUser();
            var status = CurrentProcess;
            status.EXECUTE_BY = user.UserID;
            // The begin time is set only once, so a step stamped again keeps its first start.
            if (status.EXECUTE_B_DATE == null) status.EXECUTE_B_DATE = DateTime.Now;
            // Every call here uses the default, so the step gets its end time at the same moment.
            if (isCompleted) status.EXECUTE_E_DATE = DateTime.Now;
        }

        public List<slotting_adj> Search(SearchParameters searchParameters)
        {
            return _repository.GetByPage(searchParameters);
        }

        public List<slotting_adj_detail> SearchDetails(SearchParameters searchParameters)
        {
            return _detailRepository.GetByPage(searchParameters);
        }

        public slotting_adj Get(string id)
        {
            return _repository.GetByID(id);
        }

        public slotting_adj_detail GetDetail(string guid)
        {
            return _detailRepository.GetByID(guid);
        }

        public slotting_adj_detail GetDetail(string id, decimal lingId)
        {
            // The first line matching order id and line id, or null.
            return _detailRepository.GetByQuery(x => x.SLOTTING_ADJ_ID == id && x.LINE_ID == lingId).FirstOrDefault();
        }

        public List<slotting_adj_detail> GetDetails(string id)
        {
            return _detailRepository.GetByQuery(x => x.SLOTTING_ADJ_ID == id);
        }

        public List<SlottingNewSkuDTO> SearchNewSkus(SearchParameters search)
        {
            // Applies only the filters that name properties of the view, and keeps rows with no
            // location, then reduces them to distinct owner and SKU pairs.
            var localSearch = _repo.GetQueryableByQuery<v_slotting_new_sku>().Where(BuildQueryModel<v_slotting_new_sku>(search)).Where(x => string.IsNullOrEmpty(x.LOC));
            var skus = localSearch.Select(x => new {x.OWNER_ID, x.SKU_ID}).Distinct().ToList().Select(x => new SlottingNewSkuDTO {OWNER_ID = x.OWNER_ID, SKU_ID = x.SKU_ID}).ToList();

            if (skus.Any())
            {
                var skuIds = skus.Select(x => x.SKU_ID).Distinct().ToList();
                // Loads SKU details by SKU id alone, then keys them by owner plus SKU so each pair
                // matches its own owner's record.
                var skuDictionary = _repo.GetQueryableByQuery<v_sku_list>(x => skuIds.Contains(x.SKU_ID)).Select(x => new {x.OWNER_ID, x.SKU_ID, x.SKU_NAME, x.SKU_CLASS_ID, x.SKU_CLASS_ID2, x.SKU_GROUP1, x.SKU_GROUP2, x.ABC})
                    .ToDictionary(x => CommonMethod.GenerateUniqueKey(x.OWNER_ID, x.SKU_ID), x => x);
                foreach (var sku in skus)
                {
                    var item = skuDictionary.GetValueOrDefault(CommonMethod.GenerateUniqueKey(sku.OWNER_ID, sku.SKU_ID));
                    // Pairs without a SKU record keep only owner and SKU id.
                    if (item != null) sku.Extend(item);
                }
            }

            // Re-applies the filters against the DTO's properties in memory, so filters on fields
            // filled in above also take effect.
            var query = skus.AsQueryable().Where(BuildQueryModel<SlottingNewSkuDTO>(search));
            search.PageInfo.TotalCount = query.Count();

            // One-based paging. Example: page 3 with size 20 skips 40 rows and takes 20.
            var ret = query.Skip((search.PageInfo.CurrentPage - 1) * search.PageInfo.PageSize).Take(search.PageInfo.PageSize);
            return ret.ToList();
        }

        public List<SlottingPieceLocDTO> SearchPieceLocs(SearchParameters search, string slottingId)
        {
            var localSearch = _repo.GetQueryableByQuery<v_location_distinct_area>().Where(BuildQueryModel<v_location_distinct_area>(search));
            var originalLocations = localSearch.Select(x => new {x.LOC, x.LOC_USAGE_SC, x.LOC_ABC_SC, x.ZONE_ID}).ToList().Select(x => new SlottingPieceLocDTO
            {
                LOC = x.LOC,
                LOC_USAGE_SC = x.LOC_USAGE_SC,
                LOC_ABC_SC = x.LOC_ABC_SC,
                ZONE_ID = x.ZONE_ID
            }).ToList();

            if (originalLocations.Any())
            {
                var locIds = originalLocations.Select(x => x.LOC).ToList();
                // For each location, the first replenishment row assigned to it, giving the SKU
                // placed there.
                var skuReplenishments = _repo.GetQueryableByQuery<v_sku_replenishment>(x => locIds.Contains(x.LOC)).Select(x => new {x.LOC, x.OWNER_ID, x.SKU_ID, x.SKU_NAME})
                    .ToList().GroupBy(x => x.LOC).ToDictionary(x => x.Key, x => x.First());

                var analysisId = Get(slottingId)?.SKU_OUTBOUND_ANALYSIS_ID;
                // Outbound analysis details of the order's analysis, first row per location; a
                // missing order gives a null analysis id.
                var analysisDetails = _repo.GetByQuery<sku_outbound_analysis_detail>(x => x.SKU_OUTBOUND_ANALYSIS_ID == analysisId, true, false).GroupBy(x => x.LOC).ToDictionary(x => x.Key, x => x.First());

                var skuIds = skuReplenishments.Values.Select(x => x.SKU_ID).ToList();
                // Inventory of the replenished SKUs across all their locations, grouped by owner
                // plus SKU.
                var invs = _repo.GetQueryableByQuery<vinventory_location>(x => skuIds.Contains(x.SKU_ID)).Select(x => new {x.OWNER_ID, x.SKU_ID, x.LOC, x.LOC_USAGE_SC, x.INV_QTY, x.ALLOCATED_QTY})
                    .ToList().GroupBy(x => CommonMethod.GenerateUniqueKey(x.OWNER_ID, x.SKU_ID)).ToDictionary(x => x.Key, x => x.ToList());

                foreach (var pieceLoc in originalLocations)
                {
                    var skuRep = skuReplenishments.GetValueOrDefault(pieceLoc.LOC);
                    if (skuRep != null)
                    {
                        pieceLoc.Extend(skuRep);
                        var skuInvLocations = invs.GetValueOrDefault(CommonMethod.GenerateUniqueKey(skuRep.OWNER_ID, skuRep.SKU_ID));
                        if (skuInvLocations != null)
                        {
                            var pieceInvs = skuInvLocations.Where(x => x.LOC == pieceLoc.LOC).ToList();
                            pieceLoc.LOC_INV_QTY = pieceInvs.Sum(x => x.INV_QTY);
                            pieceLoc.LOC_ALLOCATED_QTY = pieceInvs.Sum(x => x.ALLOCATED_QTY);
                            // LOC_INV_QTY and LOC_ALLOCATED_QTY cover this location only;
                            // TOTAL_INV_QTY covers all locations, and STORAGE_LOC_INV_QTY covers
                            // "StorageLoc" locations. Example: 5 here plus 30 in a storage
                            // location give 5, 35 and 30.
                            pieceLoc.TOTAL_INV_QTY = skuInvLocations.Sum(x => x.INV_QTY);
                            pieceLoc.STORAGE_LOC_INV_QTY = skuInvLocations.Where(x => x.LOC_USAGE_SC == "StorageLoc").Sum(x => x.INV_QTY);
                        }
                    }

                    var analysisDetail = analysisDetails.GetValueOrDefault(pieceLoc.LOC);
                    if (analysisDetail != null) pieceLoc.Extend(analysisDetail);
                }
            }

            // The second filter pass runs on the enriched DTOs, then TotalCount and paging are
            // computed as in SearchNewSkus.
            var query = originalLocations.AsQueryable().Where(BuildQueryModel<SlottingPieceLocDTO>(search));
            search.PageInfo.TotalCount = query.Count();

            var ret = query.Skip((search.PageInfo.CurrentPage - 1) * search.PageInfo.PageSize).Take(search.PageInfo.PageSize);
            return ret.ToList();
        }

        private QueryModel BuildQueryModel<T>(SearchParameters search)
        {
            var fields = typeof(T).GetProperties().Select(x => x.Name).ToList();

            // Keeps only query items whose Field names a public property of T, so each query pass
            // applies just the filters its type can evaluate.
            return new QueryModel {Items = search.QueryModel.Items.Where(x => fields.Contains(x.Field)).ToList()};
        }
    }
}
