/*
 * Manages warehouse storage locations (货位). It searches and maps them, enables, disables, deletes
 * and bulk-updates them, and generates ranges of new location codes from a segmented pattern. It
 * also changes a location's status and checks whether a location is free of unfinished pick,
 * replenishment and stock-up work. Most single-location operations rely on state held in the
 * service: SetParam or Init first loads one location into _location, then the check and update
 * methods read it. Updates go through the injected repository and unit of work. Those that honour
 * _isCommit commit only when it is true, so a caller can batch several calls into one commit. Bulk
 * status changes instead issue batched updates of up to 1000 (or 500) codes per query through
 * unitOfWorkWrap.
 */
using Autofac;
using Quantum.FrameWorkCore.Common;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.BaseClass.Service;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using System.Collections.Concurrent;
using Newtonsoft.Json;
using SCM.WMS7.Service.Common.Cache;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Service.Common.LocStrategy;
using System.Linq.Expressions;
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Service.Tools;
using System.Transactions;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.Framework.EFEx;

namespace SCM.WMS7.Service.LocationManage
{
    /// <summary>
    /// 货位服务
    /// </summary>
    public partial class LocationService : BaseService, ILocationService
    {
        #region 初始化

        /// <summary>
        /// Supplies generic query, edit-model, save and delete helpers for the location entity.
        /// </summary>
        private BaseDataServiceEx _baseDataEx;
        /// <summary>
        /// Shared unit of work; Commit here persists the changes tracked through _crud.
        /// SaveBuildLocation resolves its own instance instead.
        /// </summary>
        private UnitOfWork<scmwmsContext> _unitofWork;
        private CrudRepositoryBase _crud;
        /// <summary>
        /// Work context passed to the auto-fill helper, the status code setting and the strategy
        /// validation builder.
        /// </summary>
        private IWmsWorkContext _unity;
        /// <summary>
        /// Runs set-based updates by query model, used by the bulk status and activation methods.
        /// </summary>
        private Common.EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;
        private UdfMethod _udfmethod;

        /// <summary>
        /// Code setting for LOCATION_STATUS; CheckStatus uses it to reject unknown status codes and
        /// to name the current one in messages.
        /// </summary>
        private SysCodeSetting _locationStatus;

        /// <summary>
        /// The location currently loaded by SetParam or Init; null when the code was not found.
        /// CheckExists, the status checks and the update methods all read it.
        /// </summary>
        private location _location;
        /// <summary>
        /// The code last asked for, kept separately so CheckExists can name it even when no row was
        /// found.
        /// </summary>
        private string _loc;
        /// <summary>
        /// Target status held between UpdateLocationStatus and CheckStatus.
        /// </summary>
        private string _status;

        /// <summary>
        /// Options that switch status checks on or off; replaced by SetParam(LocationOptions).
        /// </summary>
        private LocationOptions _locationOptions;
        /// <summary>
        /// True by default; when false, UpdateLocationStatus and UpdateLocationUdf leave the commit
        /// to the caller.
        /// </summary>
        private bool _isCommit;

        /// <summary>
        /// 选项
        /// </summary>
        public LocationOptions Options
        {
            get
            {
                // Created on first read if SetParam(LocationOptions) has set it to null, so
                // callers of Options never get null.
                if (_locationOptions == null)
                    _locationOptions = new LocationOptions();
                return _locationOptions;
            }
        }


        /// <summary>
        /// 构造函数
        /// </summary>
        public LocationService(BaseDataServiceEx baseDataEx, UnitOfWork<scmwmsContext> unitOfWork, CrudRepositoryBase _crud, IWmsWorkContext unity, UdfMethod udfmethod, Common.EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
        {
            _baseDataEx = baseDataEx;
            this._unitofWork = unitOfWork;
            this._crud = _crud;
            _unity = unity;
            _udfmethod = udfmethod;

            // Status codes are read once here, using the same work context as the rest of the
            // service.
            _locationStatus = new SysCodeSetting(SysCodeSetting.LOCATION_STATUS, _unity);

            _locationOptions = new LocationOptions();
            // Single-location updates commit immediately unless SetIsCommit(false) is called
            // first.
            _isCommit = true;

            this.unitOfWorkWrap = unitOfWorkWrap;
        }


        /// <summary>
        /// 自动填充实体数据
        /// </summary>
        /// <param name="oraModel">模型</param>
        public void AutoFillModelData<T>(T oraModel)
        {
            // The common fill runs before the base class fill, so any field both of them set keeps
            // the base class value.
            CommonMethod.AutoFillModelData<T>(oraModel, _unity, false, true);

            base.AutoFillModelData(oraModel);
        }

        #endregion

        /// <summary>
        /// Returns one page of locations. With isEmptyLoc, the result is limited to codes that also
        /// appear in v_empty_location. A call with only the search parameters binds to the
        /// one-parameter Search overload, because C# prefers the candidate that needs no default
        /// argument.
        /// </summary>
        public List<location> Search(SearchParameters searchParameters, bool isEmptyLoc = false)
        {
            if (isEmptyLoc)
            {
                // Loads every matching code, not just one page, so the empty-location check covers
                // the whole filtered set before paging.
                var locs = _crud.GetQueryableByQuery<location>().Where(searchParameters.QueryModel).Select(x => x.LOC).ToList();
                var emptyLocs = _crud.GetQueryableByQuery<v_empty_location>(x => locs.Contains(x.LOC)).Select(x => x.LOC).ToList();
                // No empty candidate means no page is needed; an In condition with an empty list
                // is never built.
                if (!emptyLocs.Any())
                {
                    return new List<location>();
                }

                // Adds the In condition to the caller's own query model, so the same
                // SearchParameters object carries this extra condition afterwards.
                searchParameters.QueryModel.Items.Add(new ConditionItem() { Field = "LOC", Method = QueryMethod.In, Value = emptyLocs });
            }

            return _crud.GetByPage<location>(searchParameters).ToList();
        }

        public List<LocationQueryDTO> GetLocationDtoList(SearchParameters searchParameters)
        {
            // Query building and mapping to the DTO happen in BaseDataServiceEx; nothing is
            // filtered here.
            return _baseDataEx.GetQueryModeList<location, LocationQueryDTO>(searchParameters, "", null, "PC");
        }

        /// <summary>
        /// 查询货位库区
        /// </summary>
        public List<object> SearchLocationArea(SearchParameters searchParameters)
        {
            // Only the requested page is enriched, so the zone and area lookups stay bounded by
            // the page size.
            var locList = _crud.GetByPage<location>(searchParameters).ToList();
            if (locList.Count == 0)
            {
                return new List<object>();
            }
            // A null ZONE_ID is grouped under the empty key, and those locations get null zone and
            // area fields.
            var groupLocList = locList.GroupBy(n => n.ZONE_ID ?? string.Empty).ToList();
            var zoneIds = groupLocList.Where(n => !string.IsNullOrEmpty(n.Key)).Select(n => n.Key).ToList();
            // When a zone belongs to several areas, only the first area-detail row found for it is
            // used (see the FirstOrDefault below).
            var areaDetails = zoneIds.Count == 0 ? new List<v_area_detail_distinct>() : _crud.GetByQuery<v_area_detail_distinct>(n => zoneIds.Contains(n.ZONE_ID));
            var areaIds = areaDetails.Select(n => n.AREA_ID).ToList();
            // Areas are keyed by AREA_ID so each zone group resolves its area with one dictionary
            // lookup.
            var areas = areaIds.Count == 0 ? new Dictionary<string, area>() : _crud.GetByQuery<area>(n => areaIds.Contains(n.AREA_ID)).ToDictionary(n => n.AREA_ID, n => n);
            var newdata = groupLocList.SelectMany(n =>
            {
                var areaDetail = string.IsNullOrEmpty(n.Key) ? null : areaDetails.FirstOrDefault(m => m.ZONE_ID == n.Key);
                // A detail row whose area is missing from the area table still yields ZONE_ID and
                // AREA_ID, but leaves AREA_NAME and AREA_TYPE null.
                area area = areaDetail == null || !areas.ContainsKey(areaDetail.AREA_ID) ? null : areas[areaDetail.AREA_ID];
                return n.Select(m => new
                {
                    LOC = m.LOC,
                    ZONE_ID = areaDetail?.ZONE_ID,
                    AREA_ID = areaDetail?.AREA_ID,
                    AREA_NAME = area?.AREA_NAME,
                    AREA_TYPE = area?.AREA_TYPE
                });
            });
            // Rows come out group by group in the order the zones first appear on the page, not
            // strictly in the page order.
            return newdata.Cast<object>().ToList();
        }

        /// <summary>
        /// 查询sku能拣货的所有货位
        /// </summary>
        public List<LocationQueryDTO> GetSkuAllLocations(SearchParameters searchParameters)
        {
            // Reads untracked rows, so the results cannot be saved back through this context.
            List<location> locations = _unitofWork.DataContext.locations.AsNoTracking().Where(searchParameters.QueryModel).ToList();
            // Keeps non-mixed locations whose LOC_VAILDATION contains the substring "10". A blank
            // IS_MIXSKU counts as "N". The test is a plain substring match, not a match on a whole
            // value.
            List<string> templocs = locations.Where(w => !string.IsNullOrEmpty(w.LOC_VAILDATION) && w.LOC_VAILDATION.Contains("10") && (string.IsNullOrEmpty(w.IS_MIXSKU) ? "N" : w.IS_MIXSKU) == "N").Select(s => s.LOC).ToList();
            // Of those candidates, keeps only codes that have at least one sku_replenishment row.
            List<string> skuLocs = _unitofWork.DataContext.sku_replenishment.AsNoTracking().Where(w => templocs.Contains(w.LOC)).Select(s => s.LOC).ToList();
            // The final list is the candidates that have replenishment rows, in query order,
            // mapped to DTOs.
            return WmsAutoMapper.Mapper.Map<List<location>, List<LocationQueryDTO>>(locations.Where(w => skuLocs.Contains(w.LOC)).ToList());
        }

        /// <summary>
        /// 批量禁用
        /// </summary>
        public void BatchForbidden(List<string> listKey)
        {
            // Codes with no matching row are skipped silently.
            var locList = _crud.GetByQuery<location>(l => listKey.Contains(l.LOC));
            foreach (var loc in locList)
            {
                // Rows that are already inactive are not marked as updated.
                if (loc.IS_ACTIVE != "N")
                {
                    loc.IS_ACTIVE = "N";
                    _crud.Update(loc);
                }
            }
            // One commit covers the whole batch, so the rows change together or not at all as far
            // as this unit of work goes.
            _unitofWork.Commit();
        }

        /// <summary>
        /// 批量修改状态
        /// </summary>
        public void BatchModifyLocstatus(List<string> listKey, string status, string statusRes)
        {
            // Status and reason are overwritten on every row found, even when they already match.
            var locList = _crud.GetByQuery<location>(l => listKey.Contains(l.LOC));
            foreach (var loc in locList)
            {
                loc.STATUS = status;
                loc.STATUS_REASON = statusRes;
                _crud.Update(loc);
            }

            _unitofWork.Commit();
        }

        /// <summary>
        /// 批量启用
        /// </summary>
        public void BatchActive(List<string> listKey)
        {
            // Mirrors BatchForbidden: only rows that are not yet active are changed, then one
            // commit.
            var locList = _crud.GetByQuery<location>(l => listKey.Contains(l.LOC));
            foreach (var loc in locList)
            {
                if (loc.IS_ACTIVE != "Y")
                {
                    loc.IS_ACTIVE = "Y";
                    _crud.Update(loc);
                }
            }
            _unitofWork.Commit();
        }

        /// <summary>
        /// 删除
        /// </summary>
        public bool DeleteLocation(List<string> listKey)
        {
            // Deletes without the system-created, stock or transaction checks that Delete
            // performs, and always returns true.
            _baseDataEx.Delete<location>(d => listKey.Contains(d.LOC));
            return true;
        }

        /// <summary>
        /// 删除
        /// </summary>
        public List<SyncResult> Delete(List<string> listKey)
        {
            // Deletes the given codes that pass three checks, and reports each rejected group as
            // an IS_OK "N" result. Example: keys L1 (system-created), L2 (stock left) and L3
            // (free) give an N result for L1, an N result for L2, and one Y result for L3. Keys
            // with no location row produce no result.
            List<SyncResult> result = new List<SyncResult>();
            IQueryable<location> q = this._crud.GetQueryableByQuery<location>(x => listKey.Contains(x.LOC), true);
            // Only the code and the system-created flag are projected, so the full rows are not
            // loaded.
            List<location> deleteLocs = q.Select(x => new location
            {
                LOC = x.LOC,
                IS_SYS_CREATED = x.IS_SYS_CREATED
            }).ToList();

            // System-created locations are never deleted here; each one gets its own failure
            // entry.
            List<string> syscreatedLocs = deleteLocs.Where(w => w.IS_SYS_CREATED == "Y").Select(s => s.LOC).ToList();
            foreach (var item in syscreatedLocs)
            {
                result.Add(new SyncResult()
                {
                    IS_OK = "N",
                    DATA_ID = item,
                    ERROR_MSG = string.Format(" [{0}]{1}", item, C.R("IS_SYS_CREATE_NOT_DELETE"))
                });
            }

            List<string> availableLocs = deleteLocs.Where(w => w.IS_SYS_CREATED != "Y").Select(s => s.LOC).ToList();

            // Returns early when nothing is left to check, which saves the inventory and
            // transaction queries.
            if (StringHelper.IsEmpty(availableLocs))
            { 
                return result;
            }

            // Any inventory row with a positive quantity at a location blocks its deletion; all
            // such codes are reported together in one result.
            IQueryable<string> invLocs = this._crud.GetQueryableByQuery<inv_lot_loc_lpn_case>(x =>  availableLocs.Contains(x.LOC) && x.INV_QTY > 0).Select(x => x.LOC).Distinct();
            if (invLocs.Any())
            {
                List<string> invLocs_List = invLocs.ToList();
                result.Add(new SyncResult()
                {
                    IS_OK = "N",
                    DATA_ID = invLocs_List.Plain(100), 
                    ERROR_MSG = string.Format(" [{0}]{1}", invLocs_List.Plain(100), C.R("货位有库存量时不能删除"))
                });
                // The blocked codes are removed from the candidates, so the transaction check
                // below only looks at the rest.
                availableLocs.RemoveAll(x => invLocs_List.Contains(x));
            }

            if (StringHelper.IsEmpty(availableLocs))
            {
                return result;
            }

            // A location that appears as TO_LOC in any inventory transaction cannot be deleted,
            // whatever its current stock.
            IQueryable<string> invtransLocs = this._crud.GetQueryableByQuery<inv_trans>(x =>
            availableLocs.Contains(x.TO_LOC)).Select(x => x.TO_LOC).Distinct();
            if (invtransLocs.Any())
            {
                List<string> invtransLocs_List = invtransLocs.ToList();
                result.Add(new SyncResult()
                {
                    IS_OK = "N",
                    DATA_ID = invtransLocs_List.Plain(100),
                    ERROR_MSG = string.Format(" [{0}]{1}", invtransLocs_List.Plain(100), C.R("货位有交易记录时不能删除"))
                });
                availableLocs.RemoveAll(x => invtransLocs_List.Contains(x));
            }

            // The remaining codes are deleted in one call, and a single success entry lists them.
            if (!StringHelper.IsEmpty(availableLocs))
            {
                _baseDataEx.Delete<location>(d => availableLocs.Contains(d.LOC));
                result.Add(new SyncResult() { IS_OK = "Y", DATA_ID = availableLocs.Plain(100) });
            }

            return result;
        }

        #region 库区信息

        /// <summary>
        /// 通过货位ID获得货位DTO
        /// </summary>
        public LocationQueryDTO LocationQueryDtoByLocationId(string locationId)
        {
            // Loads the edit model by location code, mapped to the query DTO.
            return _baseDataEx.GetEditModel<location, LocationQueryDTO>(locationId);
        }

        /// <summary>
        /// 保存货位信息
        /// </summary>
        /// <param name="model">货位DTO</param>
        /// <returns></returns>
        public bool SaveLocation(LocationEditDTO model)
        {
            // Saves keyed on model.LOC. The method always returns true, so failures show up only
            // as exceptions.
            _baseDataEx.SaveModel<location, LocationEditDTO>(model, model.LOC);
            return true;
        }

        /// <summary>
        /// 保存创建货位信息
        /// </summary>
        public List<SyncResult> SaveBuildLocation(string dataList, LocationEditDTO locInfo)
        {
            // Generates location codes from a pattern and inserts those that do not exist yet.
            // dataList must split on '|' into at least six parts: the separator, then five segment
            // specs. Uses a repository and unit of work resolved from the container rather than
            // the injected ones.
            IWmsWorkContext unity = UnityTool.GetUnityContainer();
            List<SyncResult> result = new List<SyncResult>();
            CrudRepository<location> locationRepository = unity.Resolve<CrudRepository<location>>();
            UnitOfWork<scmwmsContext> _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();

            // Turning off automatic change detection keeps the bulk AddRange below from rescanning
            // tracked entities for each added row.
            _unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;

            List<string> dataArray = GetDataListBySeperation(dataList, '|');

            // A blank or literal "empty" separator joins the segments with nothing between them.
            string sep = (string.IsNullOrEmpty(dataArray[0]) || dataArray[0] == "empty") ? "" : dataArray[0];

            // Each segment spec is split on '#'; index 1 is the type ("数字" or "字符"), 2 the width,
            // 3 the start value and 4 the end value. A blank segment becomes a list of empty
            // values, so the later checks treat it as not specified.
            List<string> Field1Data = (string.IsNullOrEmpty(dataArray[1]) || dataArray[1] == "empty") ? new List<string> { "", "", "", "", "" } : GetDataListBySeperation(dataArray[1], '#');
            List<string> Field2Data = (string.IsNullOrEmpty(dataArray[2]) || dataArray[2] == "empty") ? new List<string> { "", "", "", "", "" } : GetDataListBySeperation(dataArray[2], '#');
            List<string> Field3Data = (string.IsNullOrEmpty(dataArray[3]) || dataArray[3] == "empty") ? new List<string> { "", "", "", "", "" } : GetDataListBySeperation(dataArray[3], '#');
            List<string> Field4Data = (string.IsNullOrEmpty(dataArray[4]) || dataArray[4] == "empty") ? new List<string> { "", "", "", "", "" } : GetDataListBySeperation(dataArray[4], '#');
            List<string> Field5Data = (string.IsNullOrEmpty(dataArray[5]) || dataArray[5] == "empty") ? new List<string> { "", "", "", "", "" } : GetDataListBySeperation(dataArray[5], '#');

            decimal NewField2Length;
            NewField2Length = default(decimal);

            List<string> locList = new List<string>();
            CreatedLocationinfo locationInfo = new CreatedLocationinfo();

            if (locInfo == null)
            {
                result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = C.R("StorageSpaceManagement_000786") });
                return result;
            }

            if (string.IsNullOrEmpty(locInfo.LOC_TEMPLATE_ID))
            {
                result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = C.R("StorageSpaceManagement_000787") });
                return result;
            }

            if (string.IsNullOrEmpty(locInfo.ZONE_ID))
            {
                result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = C.R("StorageSpaceManagement_000788") });
                return result;
            }


            // Field1Data always has entries (either split parts or five blanks), so segment 1
            // always needs its type, width, start and end.
            if (Field1Data.Count > 0)
            {
                if (string.IsNullOrEmpty(Field1Data[1]) || Field1Data[1] == "empty")
                {
                    result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = C.R("StorageSpaceManagement_000789") });
                    return result;
                }

                if (string.IsNullOrEmpty(Field1Data[2]) || Field1Data[2] == "empty")
                {
                    result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = C.R("StorageSpaceManagement_000790") });
                    return result;
                }

                if (string.IsNullOrEmpty(Field1Data[3]) || Field1Data[3] == "empty")
                {
                    result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = C.R("StorageSpaceManagement_000791") });
                    return result;
                }

                if (string.IsNullOrEmpty(Field1Data[4]) || Field1Data[4] == "empty")
                {
                    result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = C.R("StorageSpaceManagement_000792") });
                    return result;
                }


                // Range check for the first segment; an unknown type also fails here, because
                // DataValidate returns false for it.
                if (!DataValidate(Field1Data[3], Field1Data[4], Field1Data[1]))
                {
                    result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = C.R("StorageSpaceManagement_000793") });
                    return result;
                }

                locationInfo.LocationLength = 1;
            }

            // A later segment counts only when its start value is given. LocationLength ends up as
            // the highest-numbered segment that is specified.
            if (Field2Data.Count > 0 && !string.IsNullOrEmpty(Field2Data[3]) && Field2Data[3] != "empty")
            {
                if (string.IsNullOrEmpty(Field2Data[4]) || Field2Data[4] == "empty")
                {
                    result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = C.R("StorageSpaceManagement_000794") });
                    return result;
                }

                // A segment's type is checked here only through DataValidate; a missing or unknown
                // type fails this test.
                if (!DataValidate(Field2Data[3], Field2Data[4], Field2Data[1]))
                {
                    result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = C.R("StorageSpaceManagement_000795") });
                    return result;
                }

                locationInfo.LocationLength = 2;
            }

            if (Field3Data.Count > 0 && !string.IsNullOrEmpty(Field3Data[3]) && Field3Data[3] != "empty")
            {
                if (string.IsNullOrEmpty(Field3Data[4]) || Field3Data[4] == "empty")
                {
                    result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = C.R("StorageSpaceManagement_000796") });
                    return result;
                }

                if (!DataValidate(Field3Data[3], Field3Data[4], Field3Data[1]))
                {
                    result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = C.R("StorageSpaceManagement_000797") });
                    return result;
                }

                locationInfo.LocationLength = 3;
            }

            if (Field4Data.Count > 0 && !string.IsNullOrEmpty(Field4Data[3]) && Field4Data[3] != "empty")
            {
                if (string.IsNullOrEmpty(Field4Data[4]) || Field4Data[4] == "empty")
                {
                    result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = C.R("StorageSpaceManagement_000798") });
                    return result;
                }

                if (!DataValidate(Field4Data[3], Field4Data[4], Field4Data[1]))
                {
                    result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = C.R("StorageSpaceManagement_000799") });
                    return result;
                }

                locationInfo.LocationLength = 4;
            }

            if (Field5Data.Count > 0 && !string.IsNullOrEmpty(Field5Data[3]) && Field5Data[3] != "empty")
            {
                if (string.IsNullOrEmpty(Field5Data[4]) || Field5Data[4] == "empty")
                {
                    result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = C.R("StorageSpaceManagement_000800") });
                    return result;
                }

                if (!DataValidate(Field5Data[3], Field5Data[4], Field5Data[1]))
                {
                    result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = C.R("StorageSpaceManagement_000801") });
                    return result;
                }

                locationInfo.LocationLength = 5;
            }

            // Parsed only for its side effect: a non-numeric width for segment 1 throws here,
            // before any query or transaction.
            _ = (int)decimal.Parse(Field1Data[2]);
            locationInfo.Field1BeginStr = (string.IsNullOrEmpty(Field1Data[3]) ? "" : Field1Data[3]);
            locationInfo.Field1EndStr = (string.IsNullOrEmpty(Field1Data[4]) ? "" : Field1Data[4]);
            // A non-numeric or missing width becomes 0, which in numeric mode means no zero
            // padding.
            locationInfo.Field1Length = (string.IsNullOrEmpty(Field1Data[2]) ? 0 : (decimal.TryParse(Field1Data[2], out NewField2Length) ? (int)NewField2Length : 0));
            // The shared out variable is reset between segments, so a stale value never carries
            // over.
            NewField2Length = default(decimal);
            locationInfo.Field1Type = (string.IsNullOrEmpty(Field1Data[1]) ? "" : Field1Data[1]);

            locationInfo.SeperatorChar = sep;

            locationInfo.Field2BeginStr = (string.IsNullOrEmpty(Field2Data[3]) ? "" : Field2Data[3]);
            locationInfo.Field2EndStr = (string.IsNullOrEmpty(Field2Data[4]) ? "" : Field2Data[4]);
            locationInfo.Field2Length = (string.IsNullOrEmpty(Field2Data[2]) ? 0 : (decimal.TryParse(Field2Data[2], out NewField2Length) ? (int)NewField2Length : 0));
            NewField2Length = default(decimal);
            locationInfo.Field2Type = (string.IsNullOrEmpty(Field2Data[1]) ? "" : Field2Data[1]);

            locationInfo.Field3BeginStr = (string.IsNullOrEmpty(Field3Data[3]) ? "" : Field3Data[3]);
            locationInfo.Field3EndStr = (string.IsNullOrEmpty(Field3Data[4]) ? "" : Field3Data[4]);
            locationInfo.Field3Length = (string.IsNullOrEmpty(Field3Data[2]) ? 0 : (decimal.TryParse(Field3Data[2], out NewField2Length) ? (int)NewField2Length : 0));
            NewField2Length = default(decimal);
            locationInfo.Field3Type = (string.IsNullOrEmpty(Field3Data[1]) ? "" : Field3Data[1]);

            locationInfo.Field4BeginStr = (string.IsNullOrEmpty(Field4Data[3]) ? "" : Field4Data[3]);
            locationInfo.Field4EndStr = (string.IsNullOrEmpty(Field4Data[4]) ? "" : Field4Data[4]);
            locationInfo.Field4Length = (string.IsNullOrEmpty(Field4Data[2]) ? 0 : (decimal.TryParse(Field4Data[2], out NewField2Length) ? (int)NewField2Length : 0));
            NewField2Length = default(decimal);
            locationInfo.Field4Type = (string.IsNullOrEmpty(Field4Data[1]) ? "" : Field4Data[1]);

            locationInfo.Field5BeginStr = (string.IsNullOrEmpty(Field5Data[3]) ? "" : Field5Data[3]);
            locationInfo.Field5EndStr = (string.IsNullOrEmpty(Field5Data[4]) ? "" : Field5Data[4]);
            locationInfo.Field5Length = (string.IsNullOrEmpty(Field5Data[2]) ? 0 : (decimal.TryParse(Field5Data[2], out NewField2Length) ? (int)NewField2Length : 0));
            NewField2Length = default(decimal);
            locationInfo.Field5Type = (string.IsNullOrEmpty(Field5Data[1]) ? "" : Field5Data[1]);

            // Builds the full cross product of segment values. Example: separator "-", segment 1
            // "A" to "B" (character, width 1) and segment 2 "1" to "2" (numeric, width 2) give
            // A-01, A-02, B-01 and B-02.
            locList = GetTotalLocatinIDs(locationInfo);

            // Codes that already exist are looked up in one query and then dropped from the list,
            // so only new codes are inserted.
            List<location> availiableLocationList = locationRepository.GetByQuery(q => locList.Contains(q.LOC)).ToList();

            if (availiableLocationList.Count > 0)
            {
                availiableLocationList.ForEach(a =>
                {
                    locList.Remove(a.LOC);
                });
            }

            // The transaction wraps the bulk insert, so a failure leaves none of the new rows
            // behind.
            var dbTransaction = _unitofWork.DataContext.Database.BeginTransaction();
            try
            {
                List<location> saveloclist = new List<location>();
                locList.ForEach(a =>
                {
                    // Every new row copies the template DTO, then takes its own code and the
                    // auto-filled fields.
                    var temp = WmsAutoMapper.Mapper.Map<LocationEditDTO, location>(locInfo);
                    temp.LOC = a;
                    AutoFillModelData(temp);
                    saveloclist.Add(temp);
                });
                // When every generated code already exists, nothing is saved and the transaction
                // is never committed; the finally block disposes it.
                if (saveloclist.Count > 0)
                {
                    _unitofWork.DataContext.locations.AddRange(saveloclist);
                    _unitofWork.Commit();
                    dbTransaction.Commit();
                }

                if (availiableLocationList.Count == 0 && saveloclist.Count > 0)
                {
                    result.Add(new SyncResult() { IS_OK = "Y", ERROR_MSG = C.R("StorageSpaceManagement_000802") });
                }
                else if (availiableLocationList.Count > 0 && saveloclist.Count > 0)
                {
                    // The format takes the total, the created count and the existing count.
                    // Example: 10 generated with 3 existing gives 10, 7 and 3.
                    result.Add(new SyncResult() { IS_OK = "Y", ERROR_MSG = string.Format(C.R("StorageSpaceManagement_000803"), (saveloclist.Count + availiableLocationList.Count), saveloclist.Count, availiableLocationList.Count) });
                }
                else
                {
                    // Reached when no row was saved, whether or not some codes already existed.
                    result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = C.R("StorageSpaceManagement_000804") });
                }

                return result;
            }
            catch (Exception ex)
            {
                // Any failure in mapping, filling or saving is rolled back and returned as a
                // failed result carrying the exception text, not rethrown.
                dbTransaction.Rollback();
                result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = ex.Message });
                return result;
            }
            finally
            {
                dbTransaction.Dispose();
            }
        }

        /// <summary>
        /// Returns null for a null or empty string; otherwise returns every part, including empty
        /// ones. Example: "a#b##c" gives a, b, an empty string and c.
        /// </summary>
        private List<string> GetDataListBySeperation(string dataStr, char sep)
        {
            if (string.IsNullOrEmpty(dataStr))
                return null;
            List<string> returnList = new List<string>();
            String[] dataArray = dataStr.Split(sep);
            for (int i = 0; i < dataArray.Length; i++)
            {
                returnList.Add(dataArray[i]);
            }
            return returnList;
        }

        /// <summary>
        /// Checks that a segment's start does not exceed its end for the given type ("数字" numeric,
        /// "字符" character). Any other type fails. Numeric values that do not parse make
        /// Convert.ToInt32 throw.
        /// </summary>
        private bool DataValidate(string txtStart, string txtEnd, string type)
        {
            switch (type)
            {
                case "数字":
                    {
                        if (Convert.ToInt32(txtStart) > Convert.ToInt32(txtEnd))
                        {
                            return false;
                        }
                    }
                    break;
                case "字符":
                    {
                        int num1;
                        // In character mode, a start or end that parses entirely as an integer is
                        // rejected. Mixed values such as "A1" are allowed.
                        if (int.TryParse(txtStart, out num1) || int.TryParse(txtEnd, out num1))
                        {
                            return false;
                        }
                        // Compares position by position over the start's length, so the end must
                        // have at least as many characters. Example: "A2" to "B1" passes, because
                        // A is at most B at position 0 and 2 is at most B at position 1... checked
                        // per position only, not as a whole string.
                        for (int i = 0; txtStart.Length > i; i++)
                        {
                            if (ConvertToIntByValue(txtStart[i].ToString()) > ConvertToIntByValue(txtEnd[i].ToString()))
                            {
                                return false;
                            }
                        }
                    }
                    break;
                default:
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Returns a character's index in the table 0-9 then A-Z (0 to 35), ignoring case, so
        /// digits rank below letters. Anything not in the table returns 0.
        /// </summary>
        private int ConvertToIntByValue(string value)
        {
            string[] Newdata = new string[] {"0", "1", "2", "3", "4", "5", "6", "7", "8", "9", "A", "B", "C", "D",
                                                   "E", "F", "G", "H", "I", "J", "K", "L", "M", "N", "O", "P",
                                                   "Q", "R", "S", "T", "U", "V", "W", "X", "Y", "Z"};
            for (int i = 0; Newdata.Length > i; i++)
            {
                if (Newdata[i] == value.ToUpper())
                {
                    return i;
                }
            }
            return 0;
        }

        /// <summary>
        /// Expands each specified segment into its list of values and joins every combination with
        /// the separator. The leftmost segment varies slowest. A LocationLength outside 1 to 5
        /// gives an empty list.
        /// </summary>
        private List<string> GetTotalLocatinIDs(CreatedLocationinfo createLocation)
        {
            List<string> locationIDs = new List<string>();
            string sep = createLocation.SeperatorChar;
            // Segment values are upper-cased before expansion, so character ranges and codes come
            // out in capitals.
            if (createLocation.LocationLength == 1)
            {
                var Field1Total = new List<string>();
                Field1Total = GetEveryFieldLocString(createLocation.Field1BeginStr.ToUpper(), createLocation.Field1EndStr.ToUpper(), createLocation.Field1Length, createLocation.Field1Type.ToUpper());
                for (int a = 0; a < Field1Total.Count; a++)
                {
                    locationIDs.Add(Field1Total[a]);
                }
            }
            else if (createLocation.LocationLength == 2)
            {
                var Field1Total = new List<string>();
                var Field2Total = new List<string>();
                Field1Total = GetEveryFieldLocString(createLocation.Field1BeginStr.ToUpper(), createLocation.Field1EndStr.ToUpper(), createLocation.Field1Length, createLocation.Field1Type.ToUpper());
                Field2Total = GetEveryFieldLocString(createLocation.Field2BeginStr.ToUpper(), createLocation.Field2EndStr.ToUpper(), createLocation.Field2Length, createLocation.Field2Type.ToUpper());
                for (int a = 0; a < Field1Total.Count; a++)
                {
                    for (int b = 0; b < Field2Total.Count; b++)
                    {
                        // The combination count is the product of the segment list sizes. Example:
                        // 3 rows times 20 bays gives 60 codes.
                        locationIDs.Add(Field1Total[a] + sep + Field2Total[b]);
                    }
                }
            }
            else if (createLocation.LocationLength == 3)
            {
                var Field1Total = new List<string>();
                var Field2Total = new List<string>();
                var Field3Total = new List<string>();
                Field1Total = GetEveryFieldLocString(createLocation.Field1BeginStr.ToUpper(), createLocation.Field1EndStr.ToUpper(), createLocation.Field1Length, createLocation.Field1Type.ToUpper());
                Field2Total = GetEveryFieldLocString(createLocation.Field2BeginStr.ToUpper(), createLocation.Field2EndStr.ToUpper(), createLocation.Field2Length, createLocation.Field2Type.ToUpper());
                Field3Total = GetEveryFieldLocString(createLocation.Field3BeginStr.ToUpper(), createLocation.Field3EndStr.ToUpper(), createLocation.Field3Length, createLocation.Field3Type.ToUpper());
                for (int a = 0; a < Field1Total.Count; a++)
                {
                    for (int b = 0; b < Field2Total.Count; b++)
                    {
                        for (int c = 0; c < Field3Total.Count; c++)
                        {
                            locationIDs.Add(Field1Total[a] + sep + Field2Total[b] + sep + Field3Total[c]);
                        }
                    }
                }
            }
            else if (createLocation.LocationLength == 4)
            {
                var Field1Total = new List<string>();
                var Field2Total = new List<string>();
                var Field3Total = new List<string>();
                var Field4Total = new List<string>();
                Field1Total = GetEveryFieldLocString(createLocation.Field1BeginStr.ToUpper(), createLocation.Field1EndStr.ToUpper(), createLocation.Field1Length, createLocation.Field1Type.ToUpper());
                Field2Total = GetEveryFieldLocString(createLocation.Field2BeginStr.ToUpper(), createLocation.Field2EndStr.ToUpper(), createLocation.Field2Length, createLocation.Field2Type.ToUpper());
                Field3Total = GetEveryFieldLocString(createLocation.Field3BeginStr.ToUpper(), createLocation.Field3EndStr.ToUpper(), createLocation.Field3Length, createLocation.Field3Type.ToUpper());
                Field4Total = GetEveryFieldLocString(createLocation.Field4BeginStr.ToUpper(), createLocation.Field4EndStr.ToUpper(), createLocation.Field4Length, createLocation.Field4Type.ToUpper());
                for (int a = 0; a < Field1Total.Count; a++)
                {
                    for (int b = 0; b < Field2Total.Count; b++)
                    {
                        for (int c = 0; c < Field3Total.Count; c++)
                        {
                            for (int d = 0; d < Field4Total.Count; d++)
                            {
                                locationIDs.Add(Field1Total[a] + sep + Field2Total[b] + sep + Field3Total[c] + sep + Field4Total[d]);
                            }
                        }

                    }
                }
            }
            else if (createLocation.LocationLength == 5)
            {
                var Field1Total = new List<string>();
                var Field2Total = new List<string>();
                var Field3Total = new List<string>();
                var Field4Total = new List<string>();
                var Field5Total = new List<string>();
                Field1Total = GetEveryFieldLocString(createLocation.Field1BeginStr.ToUpper(), createLocation.Field1EndStr.ToUpper(), createLocation.Field1Length, createLocation.Field1Type.ToUpper());
                Field2Total = GetEveryFieldLocString(createLocation.Field2BeginStr.ToUpper(), createLocation.Field2EndStr.ToUpper(), createLocation.Field2Length, createLocation.Field2Type.ToUpper());
                Field3Total = GetEveryFieldLocString(createLocation.Field3BeginStr.ToUpper(), createLocation.Field3EndStr.ToUpper(), createLocation.Field3Length, createLocation.Field3Type.ToUpper());
                Field4Total = GetEveryFieldLocString(createLocation.Field4BeginStr.ToUpper(), createLocation.Field4EndStr.ToUpper(), createLocation.Field4Length, createLocation.Field4Type.ToUpper());
                Field5Total = GetEveryFieldLocString(createLocation.Field5BeginStr.ToUpper(), createLocation.Field5EndStr.ToUpper(), createLocation.Field5Length, createLocation.Field5Type.ToUpper());
                for (int a = 0; a < Field1Total.Count; a++)
                {
                    for (int b = 0; b < Field2Total.Count; b++)
                    {
                        for (int c = 0; c < Field3Total.Count; c++)
                        {
                            for (int d = 0; d < Field4Total.Count; d++)
                            {
                                for (int e = 0; e < Field5Total.Count; e++)
                                {
                                    locationIDs.Add(Field1Total[a] + sep + Field2Total[b] + sep + Field3Total[c] + sep + Field4Total[d] + sep + Field5Total[e]);
                                }
                            }
                        }
                    }
                }
            }

            return locationIDs;
        }

        #region 创建货位

        /// <summary>
        /// Any type other than "字符" is treated as numeric, so a blank type expands as a number
        /// range and needs numeric start and end values.
        /// </summary>
        private List<string> GetEveryFieldLocString(string begin, string end, int length, string type)
        {
            List<string> everyFieldLocString = new List<string>();
            type = type == "字符" ? "C" : "N";
            switch (type)
            {
                case "N":
                    // int.Parse throws on non-numeric bounds; SaveBuildLocation catches this only
                    // if it happens inside its try block, which this call does not.
                    everyFieldLocString = GetLocStringField(int.Parse(begin), int.Parse(end), length);
                    break;
                case "C":
                    everyFieldLocString = GetLocStringField4Char(begin, end, length);
                    break;
            }
            return everyFieldLocString;
        }

        /// <summary>
        /// Produces every integer from beginNum to endNum inclusive, each zero-padded to length.
        /// Example: 1 to 3 with width 2 gives 01, 02, 03. If begin is greater than end, the list is
        /// empty.
        /// </summary>
        private List<string> GetLocStringField(int beginNum, int endNum, int length)
        {
            List<string> todayNumberStrs = new List<string>();
            for (int i = beginNum; i < endNum + 1; i++)
            {
                todayNumberStrs.Add(FormatStrLength(i.ToString(), length));
            }
            return todayNumberStrs;
        }

        /// <summary>
        /// Converts each number in the list back to one character with ExchangeNum2Letter.
        /// </summary>
        private List<string> GetLocStringField(List<int> Field1)
        {
            List<string> Newdata = new List<string>();
            for (int a = 0; a < Field1.Count; a++)
            {
                Newdata.Add(ExchangeNum2Letter(Field1[a]));
            }
            return Newdata;
        }

        /// <summary>
        /// Cross product of two per-position character ranges, first position varying slowest.
        /// Example: [1,2] and [28,29] give A1, A2, B1, B2.
        /// </summary>
        private List<string> GetLocStringField(List<int> Field1, List<int> Field2)
        {
            List<string> Newdata = new List<string>();
            for (int a = 0; a < Field1.Count; a++)
            {
                for (int b = 0; b < Field2.Count; b++)
                {
                    Newdata.Add(ExchangeNum2Letter(Field1[a]) + ExchangeNum2Letter(Field2[b]));
                }
            }
            return Newdata;
        }

        private List<string> GetLocStringField(List<int> Field1, List<int> Field2, List<int> Field3)
        {
            List<string> Newdata = new List<string>();
            for (int a = 0; a < Field1.Count; a++)
            {
                for (int b = 0; b < Field2.Count; b++)
                {
                    for (int c = 0; c < Field3.Count; c++)
                    {
                        Newdata.Add(ExchangeNum2Letter(Field1[a]) + ExchangeNum2Letter(Field2[b]) + ExchangeNum2Letter(Field3[c]));
                    }
                }
            }
            return Newdata;
        }

        private List<string> GetLocStringField(List<int> Field1, List<int> Field2, List<int> Field3, List<int> Field4)
        {
            List<string> Newdata = new List<string>();
            for (int a = 0; a < Field1.Count; a++)
            {
                for (int b = 0; b < Field2.Count; b++)
                {
                    for (int c = 0; c < Field3.Count; c++)
                    {
                        for (int d = 0; d < Field4.Count; d++)
                        {
                            Newdata.Add(ExchangeNum2Letter(Field1[a]) + ExchangeNum2Letter(Field2[b]) + ExchangeNum2Letter(Field3[c]) + ExchangeNum2Letter(Field4[d]));
                        }
                    }
                }
            }
            return Newdata;
        }

        private List<string> GetLocStringField(List<int> Field1, List<int> Field2, List<int> Field3, List<int> Field4, List<int> Field5)
        {
            List<string> Newdata = new List<string>();
            for (int a = 0; a < Field1.Count; a++)
            {
                for (int b = 0; b < Field2.Count; b++)
                {
                    for (int c = 0; c < Field3.Count; c++)
                    {
                        for (int d = 0; d < Field4.Count; d++)
                        {
                            for (int e = 0; e < Field5.Count; e++)
                            {
                                Newdata.Add(ExchangeNum2Letter(Field1[a]) + ExchangeNum2Letter(Field2[b]) + ExchangeNum2Letter(Field3[c]) + ExchangeNum2Letter(Field4[d]) + ExchangeNum2Letter(Field5[e]));
                            }
                        }
                    }
                }
            }
            return Newdata;
        }

        /// <summary>
        /// Maps A-Z (either case) to 1-26 and 0-9 to 27-36; anything else gives 0. In this
        /// numbering letters rank before digits, so a character range from "Z" to "0" spans 26 to
        /// 27 and covers Z and 0.
        /// </summary>
        private int ExchangeLetter2Num(string letter)
        {
            int number = 0;
            switch (letter.ToUpper())
            {
                case "A":
                    number = 1;
                    break;
                case "B":
                    number = 2;
                    break;
                case "C":
                    number = 3;
                    break;
                case "D":
                    number = 4;
                    break;
                case "E":
                    number = 5;
                    break;
                case "F":
                    number = 6;
                    break;
                case "G":
                    number = 7;
                    break;
                case "H":
                    number = 8;
                    break;
                case "I":
                    number = 9;
                    break;
                case "J":
                    number = 10;
                    break;
                case "K":
                    number = 11;
                    break;
                case "L":
                    number = 12;
                    break;
                case "M":
                    number = 13;
                    break;
                case "N":
                    number = 14;
                    break;
                case "O":
                    number = 15;
                    break;
                case "P":
                    number = 16;
                    break;
                case "Q":
                    number = 17;
                    break;
                case "R":
                    number = 18;
                    break;
                case "S":
                    number = 19;
                    break;
                case "T":
                    number = 20;
                    break;
                case "U":
                    number = 21;
                    break;
                case "V":
                    number = 22;
                    break;
                case "W":
                    number = 23;
                    break;
                case "X":
                    number = 24;
                    break;
                case "Y":
                    number = 25;
                    break;
                case "Z":
                    number = 26;
                    break;
                case "0":
                    number = 27;
                    break;
                case "1":
                    number = 28;
                    break;
                case "2":
                    number = 29;
                    break;
                case "3":
                    number = 30;
                    break;
                case "4":
                    number = 31;
                    break;
                case "5":
                    number = 32;
                    break;
                case "6":
                    number = 33;
                    break;
                case "7":
                    number = 34;
                    break;
                case "8":
                    number = 35;
                    break;
                case "9":
                    number = 36;
                    break;
            }

            return number;
        }

        /// <summary>
        /// Inverse of ExchangeLetter2Num: 1-26 give A-Z and 27-36 give 0-9. Any other number gives
        /// an empty string, so the code position simply disappears.
        /// </summary>
        private string ExchangeNum2Letter(int num)
        {
            string letter = string.Empty;
            switch (num.ToString())
            {
                case "1":
                    letter = "A";
                    break;
                case "2":
                    letter = "B";
                    break;
                case "3":
                    letter = "C";
                    break;
                case "4":
                    letter = "D";
                    break;
                case "5":
                    letter = "E";
                    break;
                case "6":
                    letter = "F";
                    break;
                case "7":
                    letter = "G";
                    break;
                case "8":
                    letter = "H";
                    break;
                case "9":
                    letter = "I";
                    break;
                case "10":
                    letter = "J";
                    break;
                case "11":
                    letter = "K";
                    break;
                case "12":
                    letter = "L";
                    break;
                case "13":
                    letter = "M";
                    break;
                case "14":
                    letter = "N";
                    break;
                case "15":
                    letter = "O";
                    break;
                case "16":
                    letter = "P";
                    break;
                case "17":
                    letter = "Q";
                    break;
                case "18":
                    letter = "R";
                    break;
                case "19":
                    letter = "S";
                    break;
                case "20":
                    letter = "T";
                    break;
                case "21":
                    letter = "U";
                    break;
                case "22":
                    letter = "V";
                    break;
                case "23":
                    letter = "W";
                    break;
                case "24":
                    letter = "X";
                    break;
                case "25":
                    letter = "Y";
                    break;
                case "26":
                    letter = "Z";
                    break;
                case "27":
                    letter = "0";
                    break;
                case "28":
                    letter = "1";
                    break;
                case "29":
                    letter = "2";
                    break;
                case "30":
                    letter = "3";
                    break;
                case "31":
                    letter = "4";
                    break;
                case "32":
                    letter = "5";
                    break;
                case "33":
                    letter = "6";
                    break;
                case "34":
                    letter = "7";
                    break;
                case "35":
                    letter = "8";
                    break;
                case "36":
                    letter = "9";
                    break;
            }

            return letter;
        }

        /// <summary>
        /// Expands a character segment position by position. Each of the first `length` characters
        /// gets the range from its start character to its end character, and the ranges are then
        /// cross-multiplied. Example: "A1" to "B2" with width 2 gives A1, A2, B1, B2.
        /// </summary>
        private List<string> GetLocStringField4Char(string begin, string end, int length)
        {
            char[] firstFieldStartValue = begin.ToCharArray();
            char[] firstFieldEndValue = end.ToCharArray();
            List<char> firstField = new List<char>();
            List<char> secendField = new List<char>();

            // Copies characters for the length of begin, indexing end at the same positions. Both
            // begin and end must be at least `length` characters long for the loop below.
            for (int i = 0; i < firstFieldStartValue.Length; i++)
            {
                firstField.Add(firstFieldStartValue[i]);
                secendField.Add(firstFieldEndValue[i]);
            }

            List<List<int>> Field = new List<List<int>>();
            for (int a = 0; a < length; a++)
            {
                int tempbegin = ExchangeLetter2Num(firstField[a].ToString());
                int tempend = ExchangeLetter2Num(secendField[a].ToString());
                List<int> tempData = new List<int>();
                // If a start character ranks above its end character, that position's range is
                // empty, and so is the whole cross product.
                for (int aa = tempbegin; aa < tempend + 1; aa++)
                {
                    tempData.Add(aa);
                }
                Field.Add(tempData);
            }

            var FieldTotal = new List<string>();
            // Only widths 1 to 5 have an overload; any other width returns an empty list.
            switch (length)
            {
                case 1:
                    {
                        FieldTotal = GetLocStringField(Field[0]);
                    }
                    break;
                case 2:
                    {
                        FieldTotal = GetLocStringField(Field[0], Field[1]);
                    }
                    break;
                case 3:
                    {
                        FieldTotal = GetLocStringField(Field[0], Field[1], Field[2]);
                    }
                    break;
                case 4:
                    {
                        FieldTotal = GetLocStringField(Field[0], Field[1], Field[2], Field[3]);
                    }
                    break;
                case 5:
                    {
                        FieldTotal = GetLocStringField(Field[0], Field[1], Field[2], Field[3], Field[4]);
                    }
                    break;
            }

            return FieldTotal;
        }

        /// <summary>
        /// Left-pads with zeros up to length; longer strings are returned unchanged. Example: "7"
        /// with width 3 gives "007", and "1234" with width 3 stays "1234".
        /// </summary>
        private string FormatStrLength(string str, int length)
        {
            if (str.Length < length)
            {
                int surplus = length - str.Length;
                for (int a = 0; a < surplus; a++)
                {
                    str = "0" + str;
                }
            }
            return str;
        }

        /// <summary>
        /// Returns null when any argument is blank, or when a numeric bound does not parse. In
        /// numeric mode it returns values from start up to but excluding end, padded to the start's
        /// length. In character mode it returns just the two endpoints. Any other type gives an
        /// empty list.
        /// </summary>
        private List<string> GetLocList(string startLoc, string endLoc, string typeLoc)
        {
            int strLen = startLoc.Length;
            if (string.IsNullOrEmpty(startLoc) || string.IsNullOrEmpty(endLoc) || string.IsNullOrEmpty(typeLoc))
            {
                return null;
            }

            List<string> returnList = new List<string>();
            switch (typeLoc)
            {
                case "数字":
                    {
                        int startNum = 0, endNum = 0;
                        if (int.TryParse(startLoc, out startNum) && int.TryParse(endLoc, out endNum))
                        {
                            while (startNum < endNum)
                            {
                                string retlocStri = startNum.ToString();
                                while (retlocStri.Length != strLen)
                                {
                                    retlocStri = retlocStri.Insert(0, "0");
                                }
                                returnList.Add(retlocStri);
                                startNum++;
                            }
                        }
                        else
                        {
                            return null;
                        }
                    }
                    break;
                case "字符":
                    {
                        returnList.Add(startLoc);
                        returnList.Add(endLoc);
                    }
                    break;
            }

            return returnList;
        }
        #endregion
        #endregion

        #region 货位模块
        #region 初始化方法

        /// <summary>
        /// 设置货位号参数
        /// </summary>
        public void SetParam(string loc)
        {
            // Loads the location by key; a missing code leaves _location null for CheckExists to
            // report.
            _loc = loc;
            SetParam(_crud.GetByID<location>(loc));
        }

        /// <summary>
        /// 设置货位号参数(提供缓存)
        /// </summary>
        public void SetParam(string loc, CacheLocationData locationData)
        {
            // The code is registered with the cache before the read, and the location comes from
            // the cache rather than from the repository.
            _loc = loc;
            locationData.Register(loc);
            SetParam(locationData.GetLocation());
        }

        /// <summary>
        /// 设置货位参数
        /// </summary>
        public void SetParam(location locationModel)
        {
            // Accepts null; CheckExists then reports the code held in _loc.
            _location = locationModel;
        }

        /// <summary>
        /// 设置 货位选项值
        /// </summary>
        public void SetParam(LocationOptions locationOptions)
        {
            // A null argument is kept as null. Options recreates the options on its next read, and
            // CheckStatusIsOk treats null as "check the status".
            _locationOptions = locationOptions;
        }

        /// <summary>
        /// 设置是否提交数据
        /// </summary>
        public void SetIsCommit(bool isCommit)
        {
            // Applies to UpdateLocationStatus and UpdateLocationUdf; the batch and bulk methods
            // commit on their own or not at all.
            _isCommit = isCommit;
        }
        #endregion

        #region 私有方法


        #region 更新货位状态

        /// <summary>
        /// 修改货位状态
        /// <param name="locStatus">状态</param>
        /// </summary>
        public void UpdateLocationStatus(string locStatus)
        {
            // Requires a prior SetParam or Init; throws when no location is loaded.
            CheckExists();
            _status = locStatus;
            // When IsLocStatusExceipion is set, the new status must be a known status code and
            // must differ from the current one; otherwise any value is written.
            if (_locationOptions.IsLocStatusExceipion)
            {
                CheckStatus();
            }
            _location.STATUS = _status;
            // Auto-fill runs after the status is set, so any audit-style fields it fills are
            // refreshed on this update.
            AutoFillModelData(_location);

            _crud.Update(_location);
            if (_isCommit)
            {
                _unitofWork.Commit();
            }
        }

        /// <summary>
        /// 检查是否存在
        /// </summary>
        public void CheckExists()
        {
            if (_location == null)
            {
                // The message uses the requested code, because _location is null here.
                throw new BusinessException(string.Format(C.R("StorageSpaceManagement_000805"), _loc));
            }
        }

        /// <summary>
        /// 检查状态
        /// </summary>
        private void CheckStatus()
        {
            // Rejects a status that has no entry in the LOCATION_STATUS code setting.
            if (_locationStatus.GetDetail(_status) == null)
            {
                throw new BusinessException(string.Format(C.R("StorageSpaceManagement_000806"), _status));
            }
            // Setting a location to the status it already has counts as an error, with the status
            // name in the message.
            if (_status == _location.STATUS)
            {
                throw new BusinessException(string.Format(C.R("StorageSpaceManagement_000807"), _loc,
                    _locationStatus.GetDetailName(_status)));
            }
        }

        #endregion

        #endregion

        #region 公共方法

        /// <summary>
        /// 获取下一个货位
        /// </summary>
        /// <param name="locIdList">库存分配货位集合</param>
        /// <param name="currentLoc">当前货位</param>
        /// <param name="direction">当前拣货方式</param>
        /// <returns></returns>
        public string CalcNextLoc(List<string> locIdList, string currentLoc, LocDirection direction = LocDirection.Forward)
        {
            // Returns the neighbour of currentLoc in the stored order (PK_LOGICAL_LOC, then LOC),
            // wrapping around at the ends. Example: ordered A, B, C with current C gives A going
            // Forward and B going Backward. currentLoc is added to the caller's list when it is
            // missing.
            if (locIdList == null || !locIdList.Any() || string.IsNullOrEmpty(currentLoc))
            {
                throw new BusinessException(C.R("货位参数有误"));
            }

            if (!locIdList.Contains(currentLoc))
            {
                locIdList.Add(currentLoc);
            }
            // Codes with no location row drop out, so the ring contains only stored locations,
            // ordered by pick sequence and then by code.
            List<string> locIdL = _crud.GetQueryableByQuery<location>(p => locIdList.Contains(p.LOC))
                .OrderBy(p => p.PK_LOGICAL_LOC)
                .ThenBy(p => p.LOC).ToList().Select(n => n.LOC).Distinct().ToList();
            // The starting index is kept so the loop can stop after a full lap.
            int curIndex = locIdL.IndexOf(currentLoc);
            string nextLoc = string.Empty;
            while (true)
            {
                int NextIndex = locIdL.IndexOf(currentLoc);
                if (direction == LocDirection.Forward)
                {
                    // Moving forward from the last element wraps to the first.
                    if (locIdL.Count - 1 == NextIndex)
                    {
                        NextIndex = 0;
                    }
                    else
                    {
                        NextIndex++;
                    }
                }
                else if (direction == LocDirection.Backward)
                {
                    // Moving backward from the first element wraps to the last.
                    if (NextIndex == 0)
                    {
                        NextIndex = locIdL.Count - 1;
                    }
                    else
                    {
                        NextIndex--;
                    }
                }

                nextLoc = locIdL[NextIndex];
                // An empty code is skipped by stepping on from it; the loop also stops once it
                // comes back to the starting index.
                if (!string.IsNullOrEmpty(nextLoc) || NextIndex == curIndex) break;
                currentLoc = locIdL[NextIndex];
            }
            return nextLoc;
        }

        /// <summary>
        /// 查询货位拣货路线
        /// </summary>
        public List<LocationPickRouteQueryDTO> GetLocationPickRoute(SearchParameters searchParameters)
        {
            // Adds the IS_ACTIVE condition to the caller's query model, then filters again in
            // memory. The returned routes are active whatever else the model holds.
            searchParameters.QueryModel.Items.Add(new ConditionItem() { Field = "IS_ACTIVE", Method = QueryMethod.Eq, Value = "Y" });
            var locationPickRoutes = _unitofWork.DataContext.location_pick_route.AsNoTracking().Where(searchParameters.QueryModel).ToList().Where(x => x.IS_ACTIVE == "Y").ToList();
            return WmsAutoMapper.Mapper.Map<List<location_pick_route>, List<LocationPickRouteQueryDTO>>(locationPickRoutes);
        }

        /// <summary>
        /// 禁用货位
        /// </summary>
        public void Hold(string locId)
        {
            // Loads the location, which must exist, be active and (unless the option skips it)
            // have status OK before it is set to "Hold". No commit happens here.
            SetParam(locId);
            CheckExists();
            CheckIsActive();
            CheckStatusIsOk();
            _location.STATUS = "Hold";
            _crud.Update(_location);
        }

        /// <summary>
        /// 禁用多个货位(由调用方提交)
        /// </summary>
        public void Hold(List<string> locIds)
        {
            // Each code is held in turn; the first one that fails a check throws, leaving the
            // earlier ones updated but uncommitted.
            locIds.ForEach(Hold);
        }

        private void CheckIsActive()
        {
            // Any value other than "Y", including null, counts as not enabled.
            if (_location.IS_ACTIVE != "Y")
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]未启用"), C.R("LOC"), _location.LOC));
            }
        }

        private void CheckStatusIsOk()
        {
            // The IsNotCheckLocStauts option switches this check off for callers that accept any
            // status.
            if (_locationOptions != null && _locationOptions.IsNotCheckLocStauts)
            {
                return;
            }
            if (_location.STATUS != "OK")
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]状态不是正常"), C.R("LOC"), _location.LOC));
            }
        }

        /// <summary>
        /// 货位信息
        /// </summary>
        public location Get(string locId)
        {
            // Returns null when no location has this code.
            return _crud.Get<location>(n => n.LOC == locId);
        }

        /// <summary>
        /// 初始化
        /// </summary>
        public void Init(string locId)
        {
            _loc = locId;
            // Like SetParam(string), but loads through Get. A missing code leaves _location null.
            _location = Get(locId);
        }

        /// <summary>
        /// 检查是否可用的货位
        /// </summary>
        public void CheckIsValidLoc()
        {
            // Existence must be checked first, because the other two checks read _location without
            // a null test.
            CheckExists();
            CheckIsActive();
            CheckStatusIsOk();
        }

        /// <summary>
        /// 校验双伸货位所属是否存在
        /// </summary>
        /// <param name="data"></param>
        public void CheckDoubleExtensionLocExist(LocationEditDTO data)
        {
            // Applies only to double-deep locations ("Double"). It checks only that
            // DOUBLE_EXTENSION_RECORD is not empty; the record is not looked up.
            if (data.LOC_CATEGORY_SC != "Double")
                return;
            if (StringHelper.IsEmpty(data.DOUBLE_EXTENSION_RECORD))
                throw new BusinessException(C.R("LOC_CATEGORY_SC") + ":" + C.R("双伸货位") + C.R("DOUBLE_EXTENSION_RECORD") + ":不能为空!");
        }


        /// <summary>
        /// Whether the location exists with the given use (LOC_USAGE_SC), e.g. "StorageLoc".
        /// </summary>
        private bool HasLoc(string loc, string locUsage)
        {
            return _crud.GetQueryableByQuery<location>(n => n.LOC == loc && n.LOC_USAGE_SC == locUsage).Any();
        }

        /// <summary>
        /// 通过条件获取库位信息: the locations of the area's zones (area_detail) and of the zone, each
        /// condition applied only when given, narrowed to locationIds when given.
        /// </summary>
        public List<location> GetLocations(string areaId, string zoneid, List<string> locationIds = null)
        {
            var query = _crud.GetQueryableByQuery<location>();
            if (!string.IsNullOrEmpty(areaId))
            {
                // The area's zone codes are loaded first, then matched in the location query.
                var zoneIds = _crud.GetQueryableByQuery<area_detail>(n => n.AREA_ID == areaId).Select(n => n.ZONE_ID).ToList();
                query = query.Where(n => zoneIds.Contains(n.ZONE_ID));
            }
            // The conditions combine with AND, so a zone outside the given area returns no
            // locations.
            if (!string.IsNullOrEmpty(zoneid))
            {
                query = query.Where(n => n.ZONE_ID == zoneid);
            }
            // A null or empty locationIds list leaves the query unrestricted by code.
            if (locationIds != null && locationIds.Count > 0)
            {
                query = query.Where(n => locationIds.Contains(n.LOC));
            }
            return query.ToList();
        }

        /// <summary>
        /// 获取库位信息，圈选区域创建使用
        /// </summary>
        public List<LocationQueryDTO> GetLocationDtoList(string areaId, string zoneid, List<string> locationIds)
        {
            // Maps the same filtered list that GetLocations returns.
            return WmsAutoMapper.Mapper.Map<List<location>, List<LocationQueryDTO>>(GetLocations(areaId, zoneid, locationIds));
        }

        /// <summary>
        /// 1.1	是存储货位
        /// </summary>
        public bool IsStorgLoc(string loc)
        {
            // True only when the code exists with LOC_USAGE_SC equal to "StorageLoc".
            return this.HasLoc(loc, "StorageLoc");
        }

        /// <summary>
        /// The location may hold several pallets (MAX_LPN_QTY above 1).
        /// </summary>
        public bool HasMulitLpn(string loc)
        {
            return _crud.GetQueryableByQuery<location>(n => n.LOC == loc && n.MAX_LPN_QTY > 1).Any();
        }
    
        #endregion

        #endregion

        #region  货位属性[货位类型，是否启用，状态]

        /// <summary>
        /// 修改货位自定义信息
        /// </summary>
        /// <param name="udfDto"></param>
        public void UpdateLocationUdf(UpdateUdfDTO udfDto)
        {
            // Requires a prior SetParam or Init. Fields are copied from the DTO through
            // DTO.AutoMapper.Extend with the "LOCATION_" argument.
            CheckExists();
            DTO.AutoMapper.Extend(_location, udfDto, "LOCATION_", false);
            AutoFillModelData(_location);

            _crud.Update(_location);
            if (_isCommit)
            {
                _unitofWork.Commit();
            }
        }

        /// <summary>
        /// 根据库区修改货位激活
        /// </summary>
        public void UpdateLocationActiveByZoneId(string zoneId,string activeValue)
        {
            var queryModel = new QueryModel();
            // Only locations whose IS_ACTIVE differs from the target are updated, so a repeated
            // call finds nothing to do.
            var locIds = _crud.GetQueryableByQuery<location>(x => x.ZONE_ID == zoneId && x.IS_ACTIVE != activeValue).Select(x => x.LOC).ToList();
            while (locIds.Count > 0)
            {
                // The batch size is 1000; each pass uses a fresh query model holding only the
                // next batch of codes.
                int count = locIds.Count >= 1000 ? 1000 : locIds.Count;
                queryModel = new QueryModel();
                queryModel.Items.Add(new ConditionItem() { Field = "LOC", Method = QueryMethod.In, Value = locIds.GetRange(0, count) });
                // Each batch is updated in the database by query; no Commit call follows in this
                // method, unlike ModifyLocStatus. Example: 2500 codes run as 1000, 1000 and 500.
                unitOfWorkWrap.BatchUpdate<location>(queryModel, n => new location { IS_ACTIVE = activeValue });
                // Removing the processed codes from the front is what ends the loop.
                locIds.RemoveRange(0, count);
            }
        }


        /// <summary>
        /// 锁定货位
        /// </summary>
        public void HoldLoc(List<string> locs)
        {
            // These four methods map to LocationStatus names and share UpdateLocStatus, so
            // locations in Maintain are left unchanged, and none of them commits.
            UpdateLocStatus(locs, LocationStatus.Hold.ToString());
        }

        /// <summary>
        /// 释放货位
        /// </summary>
        /// <param name="locs"></param>
        public void ReleaseLoc(List<string> locs)
        {
            UpdateLocStatus(locs, LocationStatus.OK.ToString());
        }

        /// <summary>
        /// 维修
        /// </summary>
        public void MaintainLoc(List<string> locs)
        {
            UpdateLocStatus(locs, LocationStatus.Maintain.ToString());
        }

        /// <summary>
        /// 预约
        /// </summary>
        public void AppointmentLoc(List<string> locs)
        {
            UpdateLocStatus(locs, LocationStatus.Appointment.ToString());
        }

        #region 更新货位状态

        /// <summary>
        /// [根据通道]批量更新货位状态
        /// </summary>
        /// <param name="status">类型 参考：Enum.LocationStatus</param>
        public void ModifyLocStatusByPassage(decimal? passage, string status)
        {
            // A null passage adds no passage condition; only the status is applied to the
            // locations found.
            ModifyLocStatus(null, passage, status);
        }

        /// <summary>
        /// [根据货位]批量更新货位状态
        /// </summary>
        /// <param name="status">类型 参考：Enum.LocationStatus</param>
        public void ModifyLocStatusByLoc(List<string> locs, string status)
        {
            ModifyLocStatus(locs, null, status);
        }

        /// <summary>
        /// Finds the codes matching the passage, the code list, or both, then sets their status in
        /// batches of 500 and commits once at the end. Unlike UpdateLocStatus, rows in Maintain are
        /// not excluded.
        /// </summary>
        private void ModifyLocStatus(List<string> locs, decimal? passage, string status)
        {
            List<ConditionItem> conditionItems = new List<ConditionItem>();
            if (passage.HasValue)
            {
                conditionItems.Add(new ConditionItem("PASSAGE", QueryMethod.Eq, passage));
            }
            if (!StringHelper.IsEmpty(locs))
            {
                conditionItems.Add(new ConditionItem("LOC", QueryMethod.In, locs));
            }
            // The matching codes are read first through paged search parameters built with 99999
            // as the first argument.
            SearchParameters searchParameters = CommonMethod.BuildSearchParameters(99999, conditionItems.ToArray());
            locs = _crud.GetByPage<location>(searchParameters).Select(s => s.LOC).ToList();

            var batchProcess = new BatchProcess<string>(locs, 500);
            while (!batchProcess.IsProcessEnd)
            {
                var locsTemp = batchProcess.GetProcessData();
                var locsQueryModel = new QueryModel();
                locsQueryModel.Items.Add(new ConditionItem() { Field = "LOC", Method = QueryMethod.In, Value = locsTemp });
                // Each pass updates only the codes returned by GetProcessData, so the statement
                // size stays bounded.
                unitOfWorkWrap.BatchUpdate<location>(locsQueryModel, n => new location { STATUS = status });
            }
            unitOfWorkWrap.Commit();
        }

        /// <summary>
        /// Sets the status in batches of 1000 codes. Rows already in Maintain are excluded by the
        /// query condition, so only MaintainLoc can put a location into Maintain, and none of these
        /// callers can take it out.
        /// </summary>
        private void UpdateLocStatus(List<string> locs, string status)
        {
            var batchProcess = new BatchProcess<string>(locs, 1000);
            while (!batchProcess.IsProcessEnd)
            {
                var locsTemp = batchProcess.GetProcessData();
                var locsQueryModel = new QueryModel();
                locsQueryModel.Items.Add(new ConditionItem() { Field = "LOC", Method = QueryMethod.In, Value = locsTemp });
                locsQueryModel.Items.Add(new ConditionItem() { Field = "STATUS", Method = QueryMethod.NotEq, Value = LocationStatus.Maintain.ToString() });
                unitOfWorkWrap.BatchUpdate<location>(locsQueryModel, n => new location { STATUS = status });
            }
        }
        #endregion
        #endregion

        #region 货位分配策略相关

        /// <summary>
        /// 货位分配策略校验实现
        /// </summary>
        /// <param name="loc">货位号</param>
        /// <param name="operationType">库存操作类型</param>
        /// <param name="businessType">业务类型，标识为入库、出库、移动等，库存操作类型不为移动时不用</param>
        /// <param name="locStrategyData">货位分配策略参数</param>
        /// <param name="nowOrderLocStrategyDatas">当前分配货位列表，需要将当前订单之前已经分配过的货位和明细封装传入,在ms表中取数据</param>
        public void LocValidateCheck(string loc, LocStrategyOperationType operationType, LocStrategyBusinessType businessType,
            LocStrategyData locStrategyData, List<LocStrategyData> nowOrderLocStrategyDatas = null)
        {
            // Init does not throw for a missing code, so the active check below is the first one
            // to touch _location.
            Init(loc);
            CheckIsActive();
            CheckStatusIsOk();

            #region 调用所有校验类执行校验逻辑

            // The builder chooses the validations from the operation and business type. Each one
            // runs its Check, and the first check that throws stops the rest.
            var validatioList = LocStrategyValidationBuilder.Builder(_unity, operationType, businessType, _location,
                locStrategyData, nowOrderLocStrategyDatas);

            foreach (var validtion in validatioList)
            {
                validtion.Check();
                validtion.Dispose();
            }

            #endregion
        }

        #endregion

        #region 避免重复作业

        /// <summary>
        /// 验证选中的货位中是否有未完成的拣货/补货/备货任务
        /// </summary>
        /// <param name="locId"></param>
        public void ValidateWhetherIncludeUnfinishedTask(string locId)
        {
            // Runs the checks in order and throws on the first failure: existence, active flag,
            // then unfinished pick, replenishment and stock-up tasks.
            SetParam(locId);
            CheckExists();
            CheckIsActive();
            CheckUnfinishedPickTask();
            CheckUnfinishedReplenishmentTask();
            CheckUnfinishedStockupTask();
        }

        /// <summary>
        /// 根据当前库位类型、状态、是否有待处理任务，检验是否可释放: the replenishment's source location
        /// must exist and be active, and hold no unfinished pick or stock-up task and no other
        /// unfinished replenishment. The result is IS_OK "N" with the reason when it may not be
        /// released.
        /// </summary>
        public SyncResult ReleaseOfLocation(replenishment v)
        {
            try
            {
                // Uses the replenishment's source location as the location to check.
                SetParam(v.FROM_LOC);
                CheckExists();
                CheckIsActive();
                CheckUnfinishedPickTask();
                CheckUnfinishedStockupTask();
                // Every other replenishment from the same location that is neither confirmed nor
                // cancelled blocks the release; the replenishment being released is excluded.
                // Statuses are compared as the text of the enum's numeric value.
                if (_crud.GetQueryableByQuery<replenishment>(n => n.FROM_LOC == _location.LOC && n.REPLENISHMENT_ID != v.REPLENISHMENT_ID
                    && n.REPLENISHMENT_STATUS_SC != ReplenishmentStatus.Confirm.GetHashCode().ToString()
                    && n.REPLENISHMENT_STATUS_SC != ReplenishmentStatus.Cancel.GetHashCode().ToString()).Any())
                {
                    throw new BusinessException(C.R("货位") + "[" + _location.LOC + "]" + C.R("存在未完成的") + C.R("补货任务"));
                }
                return new SyncResult { IS_OK = "Y", DATA_ID = v.REPLENISHMENT_ID };
            }
            catch (BusinessException ex)
            {
                // Only business-rule failures become an "N" result; any other exception reaches
                // the caller.
                return new SyncResult { IS_OK = "N", DATA_ID = v.REPLENISHMENT_ID, ERROR_MSG = ex.Message };
            }
        }

        /// <summary>
        /// 根据条件查询符合条件的货位集合
        /// </summary>
        /// <param name="search">查询条件</param>
        /// <returns></returns>
        public List<location> QuerySearch(QueryModel search)
        {
            // Unpaged: returns every location matching the query model.
            return _crud.GetQueryableByQuery<location>().Where(search).ToList();
        }

        public List<location> Search(SearchParameters searchParameters)
        {
            // Paged counterpart of QuerySearch; this is also the overload chosen when Search is
            // called with search parameters alone.
            return _crud.GetByPage<location>(searchParameters).ToList();
        }

        /// <summary>
        /// 检查货位是否存在未完成的拣货任务
        /// 关联表：master, order, pick_detail, shipping_pick_detail
        /// </summary>
        public void CheckUnfinishedPickTask()
        {
            // Any shipping pick line at this location whose order is in Picking or Picked counts
            // as unfinished. The enum values are compared as numbers.
            if (_crud.GetQueryableByQuery<shipping_pick_detail>(n => n.LOC == _location.LOC
                && (n.ORDER_STATUS_SC == OrderStatus.Picking.GetHashCode() || n.ORDER_STATUS_SC == OrderStatus.Picked.GetHashCode())).Any())
            {
                throw new BusinessException(C.R("货位") + "[" + _location.LOC + "]" + C.R("存在未完成的") + C.R("拣货任务"));
            }
        }

        /// <summary>
        /// 检查货位是否存在未完成的补货任务
        /// 关联表：master, order, pick_detail, replenishment
        /// </summary>
        public void CheckUnfinishedReplenishmentTask()
        {
            // Every replenishment from this location that is neither confirmed nor cancelled
            // counts as unfinished, whatever its other status.
            if (_crud.GetQueryableByQuery<replenishment>(n => n.FROM_LOC == _location.LOC
                && n.REPLENISHMENT_STATUS_SC != ReplenishmentStatus.Confirm.GetHashCode().ToString()
                && n.REPLENISHMENT_STATUS_SC != ReplenishmentStatus.Cancel.GetHashCode().ToString()).Any())
            {
                throw new BusinessException(C.R("货位") + "[" + _location.LOC + "]" + C.R("存在未完成的") + C.R("补货任务"));
            }
        }

        /// <summary>
        /// 检查货位是否存在未完成的备货任务
        /// 关联表：部门group, 满箱备货单detail, shipping_stockup_detail
        /// </summary>
        public void CheckUnfinishedStockupTask()
        {
            // Stock-up lines in CreateSuccess or Picking at this location count as unfinished.
            if (_crud.GetQueryableByQuery<shipping_stockup_detail>(n => n.LOC == _location.LOC
                && (n.STOCKUP_STATUS_SC == StockupDetailStatus.CreateSuccess.GetHashCode() || n.STOCKUP_STATUS_SC == StockupDetailStatus.Picking.GetHashCode())).Any())
            {
                throw new BusinessException(C.R("货位") + "[" + _location.LOC + "]" + C.R("存在未完成的") + C.R("备货任务"));
            }
        }
        #endregion
        #region 货位修改

        /// <summary>
        /// 批量更新货位自定义信息
        /// </summary>
        /// <param name="locDatas">货位数据</param>
        public void BatchUpdateLocUdf(List<LocationEditDTO> locDatas)
        {
            // Loads all target rows in one query, then matches each DTO to its row.
            var locIds = locDatas.Select(s => s.LOC).ToList();
            var locations = _crud.GetByQuery<location>(q => locIds.Contains(q.LOC));
            // Only properties whose names start with LOCATION_UDF are handed to Extend, keeping
            // these updates to the user-defined fields.
            var udfs = typeof(location).GetProperties().Where(w => w.Name.StartsWith("LOCATION_UDF")).Select(s => s.Name).ToList();
            foreach (var item in locDatas)
            {
                // Codes are matched ignoring case; a DTO with no loaded row is skipped.
                var location = locations.FirstOrDefault(f => f.LOC.ToUpper() == item.LOC.ToUpper());
                if (location != null)
                {
                    DTO.AutoMapper.Extend(location, item, null, false, null, udfs.ToArray());
                }
            }
            // One commit saves the changes made to every matched location.
            _unitofWork.Commit();
        }

        #endregion
    }
}
