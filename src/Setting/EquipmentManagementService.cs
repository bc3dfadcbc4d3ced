/*
 * Manages warehouse equipment records and the data hung off them: cargo lines, links to related
 * equipment, and per-module workbench page settings. All reads and writes go through the injected
 * CRUD repository. Writes are committed in one of two ways: through UnitOfWork with Notify and
 * then Commit(true), or through UnitOfWorkWrap.Commit(). Cargo and delete methods share instance
 * state: Init loads one equipment into fields that the Check helpers and GetEquipmentCargoByCode
 * read afterwards, so Init must run first within each call. MatchLocs assigns location IDs to
 * equipment by turning each equipment's settings into dynamic filter conditions over a location
 * view. The optional filter set by SetFilter narrows GetAll and so also Get and MatchLocs.
 */
using Autofac;
using Panda.DynamicWebApi.Attributes;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Options;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.WorkBench;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using WMS.WareHouseService;
using Module = SCM.WMS7.DTO.Enum.Module;

namespace SCM.WMS7.Service.Setting
{
    /// <summary>
    /// 设备管理
    /// </summary>
    public partial class EquipmentManagementService : BaseService, IEquipmentManagementService
    {
        /// <summary>
        /// Base-data helper that builds query-mode lists, edit DTOs and saves for the query, edit
        /// and save methods.
        /// </summary>
        private BaseDataServiceEx _baseDataEx;
        /// <summary>
        /// Repository used for every database read and for the writes committed through
        /// _unitofWork.
        /// </summary>
        private CrudRepositoryBase _crud = null;
        /// <summary>
        /// Commits the work staged by _crud, after Notify has been told which entities changed.
        /// </summary>
        private UnitOfWork<WMS7.Model.Models.scmwmsContext> _unitofWork = null;
        /// <summary>
        /// Work context passed to the fill and notify helpers, and used in the constructor to
        /// resolve the equipment cache.
        /// </summary>
        private IWmsWorkContext _unity = null;
        private UnitOfWorkWrap<WMS7.Model.Models.scmwmsContext> unitofWorkWrap;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public EquipmentManagementService(BaseDataServiceEx baseDataEx, UnitOfWorkWrap<WMS7.Model.Models.scmwmsContext> unitofWorkWrap,
            CrudRepositoryBase crud, UnitOfWork<WMS7.Model.Models.scmwmsContext> unitofWork, IWmsWorkContext unity)
        {
            // Every dependency comes from the caller. Later code uses the lazy properties
            // UnitofWorkWrap and BaseService rather than these fields directly.
            this._baseDataEx = baseDataEx;
            this.unitofWorkWrap = unitofWorkWrap;
            this._crud = crud;
            this._unitofWork = unitofWork;
            this._unity = unity;
            // The cache is resolved once per service instance. The related-equipment methods use
            // it to look up equipment by code.
            this.relatedData = unity.Resolve<CacheEquipmentManagementData>();
        }
        /// <summary>
        /// A new wrap is created only when the constructor received null; otherwise the injected
        /// wrap is used. Work staged here is committed by the wrap's own Commit, not by
        /// _unitofWork.
        /// </summary>
        private UnitOfWorkWrap<WMS7.Model.Models.scmwmsContext> UnitofWorkWrap => unitofWorkWrap ??= new UnitOfWorkWrap<WMS7.Model.Models.scmwmsContext>();
        private BaseService baseService;
        /// <summary>
        /// Created on first use. The cargo create and edit paths use it to fill entity fields
        /// before insert or update.
        /// </summary>
        private BaseService BaseService => baseService ??= new BaseService();
        /// <summary>
        /// The equipment loaded by Init, or by GetByCode in the state methods. It is shared by
        /// CheckExist, GetDetailMaxLineId and the cargo methods, and each new load replaces it.
        /// </summary>
        private equipment_management equipmentManagement;
        /// <summary>
        /// The ID passed to the last Init. GetEquipmentCargoByCode filters on it, and the not-found
        /// messages print it.
        /// </summary>
        private string euqipmentId;
        /// <summary>
        /// The cargo row loaded by InitEquipmentCargo or built by CreateEquipmentCargo.
        /// CheckEquipmentCargoExist tests it for null.
        /// </summary>
        private equipment_cargo equipmentCargo;
        /// <summary>
        /// Equipment cache, used to register codes and read them back when related-equipment links
        /// are built.
        /// </summary>
        private CacheEquipmentManagementData relatedData;

        /// <summary>
        /// 可以配置为DAS拣选和DPS拣选的拣选模式
        /// </summary>
        private readonly PickChooseModel[] canPickChooseModel = new PickChooseModel[] { PickChooseModel.WorkstationPickDAS, PickChooseModel.DPSPickWorkstationSort, PickChooseModel.DPSPickDAS};

        /// <summary>
        /// Optional predicate for GetAll. Null means no restriction.
        /// </summary>
        private Expression<Func<equipment_management, bool>> filter;

        /// <summary>
        /// 自动获取commit的数据
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="oraModel"></param>
        public void AutoFillModelData<T>(T oraModel)
        {
            // Runs the shared fill with the work context first, then the base-class fill, so the
            // base fill sees a model the shared fill has already populated.
            CommonMethod.AutoFillModelData<T>(oraModel, _unity, false, true, null); 
            base.AutoFillModelData(oraModel);
        }

        /// <summary>
        /// 获取按条件对象集合
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<EquipmentManagementQueryDTO> GetEquipmentManagementQueryDTOByParam(SearchParameters seachParameters)
        {
            // Fetches the query-mode list through the base-data helper. DEVICE_TYPE_STYLE is then
            // set on each returned row, so an empty result stays empty and no style is computed.
            var res = _baseDataEx.GetQueryModeList<equipment_management, EquipmentManagementQueryDTO>(seachParameters, "", null, "PC");
            res.ForEach(r =>
            {
                // The style is worked out from each row's EQUIPMENT_TYPE after the query, not
                // loaded with it.
                r.DEVICE_TYPE_STYLE = Utility.GetDeviceTypeStyle(r.EQUIPMENT_TYPE);
            });
            return res;
        }

        /// <summary>
        /// 根据ID获取对象
        /// </summary>
        /// <param name="gid"></param>
        /// <returns></returns>
        public EquipmentManagementEditDTO GetEquipmentManagementEditDTOById(string gid)
        {
            // Returns the edit DTO mapped from the equipment row whose key is gid.
            return _baseDataEx.GetEditModel<equipment_management, EquipmentManagementEditDTO>(gid);
        }

        /// <summary>
        /// 根据Ids删除对应数据
        /// </summary>
        /// <param name="EuqipmentIds"></param>
        /// <returns></returns>
        public bool DeleteEquipmentManagementByIds(List<string> EuqipmentIds)
        {
            // Deletes every row whose EQUIPMENT_ID is in the list. An empty list matches nothing.
            _crud.Delete<equipment_management>(n => EuqipmentIds.Contains(n.EQUIPMENT_ID));
            // Notify receives a new blank equipment_management rather than the deleted rows.
            _unitofWork.Notify(_unity, new List<object> { new equipment_management() });
            // Commits the delete. The method returns true whenever no exception is thrown,
            // whatever number of rows was removed.
            _unitofWork.Commit(true);
            return true;
        }

        /// <summary>
        /// 批量修改状态
        /// </summary>
        /// <param name="listKey"></param>
        /// <param name="status"></param>
        public void BatchModifyLocstatus(List<string> listKey, string status)
        {
            // Loads every equipment row in listKey. IDs with no row are simply skipped.
            var list = _crud.GetByQuery<equipment_management>(n => listKey.Contains(n.EQUIPMENT_ID), true, false);
            foreach (var item in list)
            {
                // The raw status string is written as given; it is not checked against
                // EquipmentState here.
                item.EQUIPMENT_STATE = status;
                _crud.Update(item);
            }
            // All changed rows are passed to Notify together, and one commit then saves every
            // update at once.
            _unitofWork.Notify(_unity, list.Cast<object>().ToList());
            _unitofWork.Commit(true);
        }

        /// <summary>
        /// 保存设备
        /// </summary>
        /// <param name="esquipmentManagementEditDTO"></param>
        /// <returns></returns>
        public bool SaveEuqipment(EquipmentManagementEditDTO esquipmentManagementEditDTO)
        {
            // Saves using the DTO's own EQUIPMENT_ID as the key. True is returned whenever
            // SaveModel does not throw.
            _baseDataEx.SaveModel<equipment_management, EquipmentManagementEditDTO>(esquipmentManagementEditDTO,
                esquipmentManagementEditDTO.EQUIPMENT_ID);
            return true;
        }

        /// <summary>
        /// 新增或修改设备
        /// </summary>
        /// <param name="esquipmentManagementEditDTO"></param>
        /// <returns></returns>
        public string AddOrUpdateEuqipment(EquipmentManagementEditDTO esquipmentManagementEditDTO)
        {
            // An empty EQUIPMENT_ID means a new equipment. Any other value is treated as an update
            // of that row.
            if (string.IsNullOrEmpty(esquipmentManagementEditDTO.EQUIPMENT_ID))
            {
                // The duplicate-code check runs only for new equipment. Updates do not recheck
                // EQUIPMENT_CODE.
                if (_crud.Get<equipment_management>(x => x.EQUIPMENT_CODE == esquipmentManagementEditDTO.EQUIPMENT_CODE) != null)
                {
                    throw new BusinessException(string.Format(C.R("{0}[{1}]已存在"), C.R("EQUIPMENT_ID"), euqipmentId));
                }
                // The GUID is written onto the DTO before Creat, so the inserted entity and the
                // returned ID are the same value.
                esquipmentManagementEditDTO.EQUIPMENT_ID = Guid.NewGuid().ToString();
                Creat(esquipmentManagementEditDTO);
            }
            else
            {
                // Update loads the stored row by ID and maps the DTO onto it.
                Update(esquipmentManagementEditDTO);
            }
            // Creat and Update only stage the change and call Notify. This single commit saves it,
            // for both paths.
            _unitofWork.Commit(true);
            return esquipmentManagementEditDTO.EQUIPMENT_ID;
        }

        /// <summary>
        /// 新增
        /// </summary>
        /// <param name="esquipmentManagementEditDTO"></param>
        protected virtual void Creat(EquipmentManagementEditDTO esquipmentManagementEditDTO)
        {
            // This local variable hides the equipmentManagement field, so creating equipment
            // leaves the shared field as it was.
            var equipmentManagement = new equipment_management();
            WmsAutoMapper.Mapper.Map(esquipmentManagementEditDTO, equipmentManagement);
            // Filling runs after mapping, so values set by the fill are not overwritten by the
            // map.
            CommonMethod.AutoFillModelData<equipment_management>(equipmentManagement, _unity, true, false, null);
            _crud.Insert(equipmentManagement);
            _unitofWork.Notify(_unity, new List<object> { equipmentManagement });
        }

        /// <summary>
        /// 修改
        /// </summary>
        /// <param name="esquipmentManagementEditDTO"></param>
        protected virtual void Update(EquipmentManagementEditDTO esquipmentManagementEditDTO)
        {
            // The DTO is mapped onto the loaded entity, so every property the mapper copies
            // replaces the stored value.
            var equipmentManagement = _crud.GetByID<equipment_management>(esquipmentManagementEditDTO.EQUIPMENT_ID);
            WmsAutoMapper.Mapper.Map(esquipmentManagementEditDTO, equipmentManagement);
            CommonMethod.AutoFillModelData<equipment_management>(equipmentManagement, _unity, true, false, null);
            _crud.Update(equipmentManagement);
            _unitofWork.Notify(_unity, new List<object> { equipmentManagement });
        }

        /// <summary>
        /// 根据设备编码获取设备
        /// </summary>
        /// <param name="equipmentCode"></param>
        /// <returns></returns>
        public equipment_management Get(string equipmentCode)
        {
            // Null or empty codes return null without querying.
            if (string.IsNullOrEmpty(equipmentCode))
            {
                return null;
            }
            // GetAll is searched first, and it honours SetFilter. If nothing is found, the direct
            // query below ignores the filter, so equipment that the filter excludes is still found
            // by code.
            var eq = GetAll().FirstOrDefault(n => n.EQUIPMENT_CODE == equipmentCode);
            if (eq == null)
            {
                eq = _crud.Get<equipment_management>(n => n.EQUIPMENT_CODE == equipmentCode);
            }
            return eq;
        }

        /// <summary>
        /// 匹配库位，可能库位 找不到对应设备也可能在内存中
        /// </summary>
        /// <param name="locIds"></param>
        /// <returns></returns>
        public Dictionary<string, equipment_management> MatchLocs(List<string> locIds, Module module, QueryModel equipmentConditions = null)
        {
            // Maps each location ID to the first equipment whose settings match it. Locations no
            // equipment matches are left out of the result.
            var result = new Dictionary<string, equipment_management>();
            // The location view rows for the requested IDs form the pool that the equipment draw
            // from.
            var all = _crud.GetByQuery<v_location_distinct_area>(n => locIds.Contains(n.LOC), true, true);
            var locDevices = new List<KeyValuePair<equipment_management, List<string>>>();
			// Optional extra equipment conditions are applied as a dynamic query over the
			// in-memory list from GetAll.
			IEnumerable<equipment_management> equip = equipmentConditions == null ? GetAll() : GetAll().AsQueryable().Where(equipmentConditions, "").ToList();
            List<equipment_management> total = new List<equipment_management>();
            // Equipment whose comma-separated MODULE list contains the module's code is added
            // first, then equipment with a blank MODULE. So module-specific equipment picks first.
            // For example, MODULE "A,B" with code B joins the first group, an empty MODULE joins
            // the second, and MODULE "A" is dropped.
            total.AddRange(equip.Where(w => !string.IsNullOrWhiteSpace(w.MODULE) && w.MODULE.Split(',', StringSplitOptions.RemoveEmptyEntries).Contains(module.Code())));
            total.AddRange(equip.Where(w => string.IsNullOrWhiteSpace(w.MODULE)));
            foreach (var equipmentManagement in total)
            {
                // Each non-empty equipment setting becomes an INARRAY condition on the matching
                // view column. The setting's comma-separated values are the allowed set.
                var conditions = new List<ConditionItem>();
                if (!string.IsNullOrEmpty(equipmentManagement.EXECUTION_AREA))
                {
                    conditions.Add(new ConditionItem { Field = "AREA_ID", Value = equipmentManagement.EXECUTION_AREA.Split(','), Method = QueryMethod.INARRAY });
                }
                if (!string.IsNullOrEmpty(equipmentManagement.EXECUTION_STORAGE_AREA))
                {
                    conditions.Add(new ConditionItem { Field = "ZONE_ID", Value = equipmentManagement.EXECUTION_STORAGE_AREA.Split(','), Method = QueryMethod.INARRAY });
                }
                if (!string.IsNullOrEmpty(equipmentManagement.POSITION_TYPE))
                {
                    conditions.Add(new ConditionItem { Field = "LOC_CATEGORY_SC", Value = equipmentManagement.POSITION_TYPE.Split(','), Method = QueryMethod.INARRAY });
                }
                if (!string.IsNullOrEmpty(equipmentManagement.POSITION_PURPOSE))
                {
                    conditions.Add(new ConditionItem { Field = "LOC_USAGE_SC", Value = equipmentManagement.POSITION_PURPOSE.Split(','), Method = QueryMethod.INARRAY });
                }
                if (!string.IsNullOrEmpty(equipmentManagement.POSITION_ATTRIBUTE))
                {
                    conditions.Add(new ConditionItem { Field = "LOC_FLAG", Value = equipmentManagement.POSITION_ATTRIBUTE.Split(','), Method = QueryMethod.INARRAY });
                }
                if (!string.IsNullOrEmpty(equipmentManagement.TRAY_TYPE))
                {
                    conditions.Add(new ConditionItem { Field = "LPN_TYPE_SC", Value = equipmentManagement.TRAY_TYPE.Split(','), Method = QueryMethod.INARRAY });
                }
                if (!string.IsNullOrEmpty(equipmentManagement.POSITION_GROUP))
                {
                    conditions.Add(new ConditionItem { Field = "LOC_GROUP", Value = equipmentManagement.POSITION_GROUP.Split(','), Method = QueryMethod.INARRAY });
                }
                // Equipment with no settings at all is a catch-all. It takes every location still
                // in the pool, and the loop stops, so equipment after it gets nothing.
                if (conditions.Count == 0)
                {
                    locDevices.Add(new KeyValuePair<equipment_management, List<string>>(equipmentManagement, all.Select(n => n.LOC).ToList()));
                    break;
                }
                var query = new QueryModel { Items = conditions };
                // Matches only against locations not yet claimed by earlier equipment.
                var locs = all.AsQueryable().Where(query, "").ToList();
                if (locs.Count > 0)
                {
                    // Matched rows leave the pool, so each location goes to the first matching
                    // equipment. For example, with pool L1, L2, L3, if the first equipment's area
                    // matches L1 and L2, the second equipment only tests L3.
                    all.RemoveAll(locs);
                    locDevices.Add(new KeyValuePair<equipment_management, List<string>>(equipmentManagement, locs.Select(n => n.LOC).ToList()));
                }
                // Stops early once every location has been claimed.
                if (all.Count == 0)
                {
                    break;
                }
            }
            foreach (var item in locDevices)
            {
                foreach (var loc in item.Value)
                {
                    // Add throws on a duplicate key. That happens if the pool held two rows with
                    // the same LOC that ended up in the same list.
                    result.Add(loc, item.Key);
                }
            }
            return result;
        }

        /// <summary>
        /// 匹配库位，可能库位 找不到对应设备也可能在内存中
        /// </summary>
        /// <param name="locId"></param>
        /// <returns></returns>
        public equipment_management MatchLoc(string locId, Module module, QueryModel equipmentConditions = null)
        {
            // Wraps the single ID in a list and reuses the batch matcher.
            var results = MatchLocs(new List<string> { locId }, module, equipmentConditions);
            // An empty dictionary gives a default pair whose Value is null, so an unmatched
            // location returns null.
            return results.FirstOrDefault().Value;
        }

        /// <summary>
        /// 删除设备
        /// </summary>
        /// <param name="euqipmentId"></param>
        public void DeleteEquipment(string euqipmentId)
        {
            // Init loads the row and CheckExist throws if it is missing. Only the equipment row is
            // deleted here; cargo rows are deleted by DeleteEquipmentCargos.
            Init(euqipmentId);
            CheckExist();
            UnitofWorkWrap.Delete(equipmentManagement);
            UnitofWorkWrap.Commit();
        }

        public void SetFilter(Expression<Func<equipment_management, bool>> filter)
        {
            // The filter stays on this instance for later calls to GetAll, Get and MatchLocs.
            // Passing null removes it.
            this.filter = filter;
        }

        /// <summary>
        /// 全部设备 (SetFilter 设置了条件时只取符合条件的设备)
        /// </summary>
        public List<equipment_management> GetAll()
        {
            // With no filter set, the predicate n => true returns every equipment row.
            return _crud.GetByQuery<equipment_management>(filter ?? (n => true), true, true);
        }

        public equipment_management GetById(string euqipmentId)
        {
            // Direct lookup by key that ignores the filter. Init relies on it.
            return _crud.GetByID<equipment_management>(euqipmentId);
        }

        public equipment_management GetByCode(string euqipmentCode)
        {
            // Queries the database directly by code and ignores SetFilter, unlike Get.
            return _crud.Get<equipment_management>(a => a.EQUIPMENT_CODE == euqipmentCode);
        }

        /// <summary>
        /// 查询设备-货物集合
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<equipment_cargo> SearchEquipmentCargo(SearchParameters searchParameters)
        {
            // Returns one page of cargo rows as selected by the search parameters.
            return _crud.GetByPage<equipment_cargo>(searchParameters, "").ToList();
        }

        /// <summary>
        /// 查询设备集合
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<equipment_management> SearchEquipments(SearchParameters searchParameters)
        {
            // Returns one page of equipment rows as selected by the search parameters.
            return _crud.GetByPage<equipment_management>(searchParameters, "").ToList();
        }

        /// <summary>
        /// 查询设备-货物集合
        /// </summary>
        /// <param name="euqipmentId"></param>
        /// <returns></returns>
        public List<equipment_cargo> GetEquipmentCargos(string euqipmentId)
        {
            // Returns every cargo row of one equipment. DeleteEquipmentCargos uses this list.
            return _crud.GetByQuery<equipment_cargo>(n => n.EQUIPMENT_ID == euqipmentId, true, false);
        }

        /// <summary>
        /// 获取货物
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        public equipment_cargo GetEquipmentCargo(string guid)
        {
            return _crud.GetByID<equipment_cargo>(guid);
        }

        /// <summary>
        /// 根据设备货物编码获取当前设备的货物信息
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        public equipment_cargo GetEquipmentCargoByCode(string code)
        {
            // The equipment side of the filter is the euqipmentId field, not a parameter, so Init
            // must already have run for the intended equipment.
            return _crud.Get<equipment_cargo>(x => x.CARGO_CODE == code && x.EQUIPMENT_ID == euqipmentId);
        }

        /// <summary>
        /// 根据设备编码获取设备货物信息
        /// </summary>
        /// <param name="equipmentCode"></param>
        /// <returns></returns>
        public List<equipment_cargo> GetEquipmentCargoByEquipmentCode(string equipmentCode)
        {
            // Looks up cargo by the EQUIPMENT_CODE stored on each cargo row, not by equipment ID.
            return _crud.GetByQuery<equipment_cargo>(x => x.EQUIPMENT_CODE == equipmentCode, true, false);
        }

        /// <summary>
        /// 最大行ID
        /// </summary>
        /// <param name="euqipmentId"></param>
        /// <returns></returns>
        public decimal GetMaxLineId(string euqipmentId)
        {
            // Init loads the equipment into the shared fields that GenerateDetailMaxLineId reads.
            Init(euqipmentId);
            // Returns 0 for unknown equipment. Otherwise the result is the highest line plus one,
            // so equipment with no cargo gets 1.
            if (equipmentManagement == null) return 0;
            return GenerateDetailMaxLineId();
        }

        private decimal? GetDetailMaxLineId()
        {
            // Sorts the equipment's cargo by CARGO_LINE_ID in descending order and takes the
            // first. With no rows the result is null.
            return _crud.GetQueryableByQuery<equipment_cargo>(n => n.EQUIPMENT_ID == equipmentManagement.EQUIPMENT_ID).OrderByDescending(n => n.CARGO_LINE_ID).Select(n => n.CARGO_LINE_ID).FirstOrDefault();
        }

        /// <summary>
        /// 设置默认值
        /// </summary>
        /// <param name="equipmentCargo"></param>
        private void SetDefault(EquipmentCargoEditDTO equipmentCargo)
        {
            // Only an empty IS_ACTIVE is changed, to "N". Values already given are kept.
            if (string.IsNullOrEmpty(equipmentCargo.IS_ACTIVE)) { equipmentCargo.IS_ACTIVE = "N"; };
        }

        /// <summary>
        /// 初始化数据
        /// </summary>
        /// <param name="euqipmentId"></param>
        public void Init(string euqipmentId)
        {
            // Sets both shared fields. A missing row leaves equipmentManagement null for
            // CheckExist to report.
            this.euqipmentId = euqipmentId;
            this.equipmentManagement = GetById(euqipmentId);
        }

        /// <summary>
        /// 初始化货物数据
        /// </summary>
        /// <param name="guid"></param>
        private void InitEquipmentCargo(string guid)
        {
            // Loads by GUID. A missing row leaves equipmentCargo null for
            // CheckEquipmentCargoExist.
            this.equipmentCargo = GetEquipmentCargo(guid);
        }

        /// <summary>
        /// 创建货物
        /// </summary>
        /// <param name="equipmentCargoDto"></param>
        public string CreateEquipmentCargo(EquipmentCargoEditDTO equipmentCargoDto)
        {
            // Required fields are validated before any query runs.
            CheckReqired(equipmentCargoDto);
            Init(equipmentCargoDto.EQUIPMENT_ID);
            // Init must run before the duplicate check, because GetEquipmentCargoByCode filters on
            // the euqipmentId field that Init sets.
            CheckExist();
            CheckEquipmentCargoAleadyExist(equipmentCargoDto);
            SetDefault(equipmentCargoDto);
            equipmentCargoDto.CARGO_LINE_ID = GenerateDetailMaxLineId();
            equipmentCargoDto.GUID = CommonMethod.GenerateGUID();
            // Mapping happens after the line ID and GUID are set on the DTO, so the new entity
            // carries both.
            equipmentCargo = WmsAutoMapper.Mapper.Map<EquipmentCargoEditDTO, equipment_cargo>(equipmentCargoDto);
            equipmentManagement.ConvertNULL(true);
            BaseService.AutoFillModelData(equipmentCargo);
            _crud.Insert<equipment_cargo>(equipmentCargo);
            // The insert is committed through the wrap. The returned GUID is the one generated
            // above.
            UnitofWorkWrap.Commit();
            return equipmentCargo.GUID;
        }

        private decimal GenerateDetailMaxLineId()
        {
            // Null means the equipment has no cargo yet, so numbering starts at 1. Otherwise the
            // maximum is queried again and increased by 1.
            return GetDetailMaxLineId() == null ? 1 : GetDetailMaxLineId().Value + 1;
        }

        /// <summary>
        /// 编辑货物
        /// </summary>
        /// <param name="equipmentCargoDto"></param>
        public void EditEquipmentCargo(EquipmentCargoEditDTO equipmentCargoDto)
        {
            // Uses the same required-field checks as create. There is no duplicate CARGO_CODE
            // check on edit.
            CheckReqired(equipmentCargoDto);
            Init(equipmentCargoDto.EQUIPMENT_ID);
            CheckExist();
            // The cargo row is loaded by GUID only after the equipment is confirmed to exist.
            InitEquipmentCargo(equipmentCargoDto.GUID);
            CheckEquipmentCargoExist();
            SetDefault(equipmentCargoDto);
            // The DTO is mapped onto the loaded cargo row, so mapped properties replace the stored
            // values.
            WmsAutoMapper.Mapper.Map(equipmentCargoDto, equipmentCargo);
            equipmentManagement.ConvertNULL(true);
            BaseService.AutoFillModelData(equipmentCargo);
            _crud.Update<equipment_cargo>(equipmentCargo);
            UnitofWorkWrap.Commit();
        }

        public void DeleteEquipmentCargos(string euqipmentId)
        {
            // Throws if the equipment is missing, even when there would be no cargo to delete.
            Init(euqipmentId);
            CheckExist();
            var equipmentCargos = GetEquipmentCargos(euqipmentId);
            // Delete is staged only for a non-empty list. Commit still runs when there is nothing
            // to delete.
            if (equipmentCargos.Count > 0)
            {
                UnitofWorkWrap.Delete(equipmentCargos);
            }
            UnitofWorkWrap.Commit();
        }

        /// <summary>
        /// 删除货物
        /// </summary>
        /// <param name="guid">货物GUID</param>
        public void DeleteEquipmentCargo(string guid)
        {
            // The cargo row is loaded first because the equipment ID to check comes from it.
            InitEquipmentCargo(guid);

            // Checked before reading equipmentCargo.EQUIPMENT_ID, which would fail on a null row.
            CheckEquipmentCargoExist();
            Init(equipmentCargo.EQUIPMENT_ID);
            CheckExist();
            UnitofWorkWrap.Delete(equipmentCargo);
            UnitofWorkWrap.Commit();
        }

        /// <summary>
        /// 设备暂停接单
        /// </summary>
        /// <param name="equipmentCode"></param>
        public void StopTakingOrder(string equipmentCode)
        {
            // Loaded by code, not through Init, so the euqipmentId field is not updated here.
            equipmentManagement = GetByCode(equipmentCode);
            CheckExist();
            // No check is made on the current state, so equipment in any state moves to
            // StopTakingOrder.
            equipmentManagement.EQUIPMENT_STATE = EquipmentState.StopTakingOrder.OrdinalCode();
            UnitofWorkWrap.Update(equipmentManagement);
            UnitofWorkWrap.Commit();
        }

        /// <summary>
        /// 设备暂停接单转销正常
        /// </summary>
        /// <param name="equipmentCode"></param>
        public void Normal(string equipmentCode)
        {
            equipmentManagement = GetByCode(equipmentCode);
            CheckExist();
            // Sets the Normal state whatever the current state is.
            equipmentManagement.EQUIPMENT_STATE = EquipmentState.Normal.OrdinalCode();
            UnitofWorkWrap.Update(equipmentManagement);
            UnitofWorkWrap.Commit();
        }

        private void CheckEquipmentState(params EquipmentState[] states)
        {
            // Throws when the current state is not in the allowed set. The message lists the
            // allowed states' localized descriptions, joined by commas.
            if (!states.Contains(equipmentManagement.EQUIPMENT_STATE.ToEnum<EquipmentState>().Value))
            {
                throw new BusinessException(string.Format(C.R("非[{0}]状态不允许进行此操作"), string.Join(",", states.Select(s => C.R(s.Description())).ToList())));
            }
        }

        private void CheckReqired(EquipmentCargoEditDTO equipmentCargoEditDTO)
        {
            // Checks run in a fixed order: EQUIPMENT_ID, then CARGO_CODE, then EXECUTE_SEQ_NO. The
            // first field that is missing is the one reported.
            if (string.IsNullOrEmpty(equipmentCargoEditDTO.EQUIPMENT_ID))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("EQUIPMENT_ID")));
            }
            if (string.IsNullOrEmpty(equipmentCargoEditDTO.CARGO_CODE))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("CARGO_CODE")));
            }
            if (!equipmentCargoEditDTO.EXECUTE_SEQ_NO.HasValue)
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("EXECUTE_SEQ_NO")));
            }
        }

        private void CheckExist()
        {
            // Reads the shared fields, so it reports on whatever Init or GetByCode loaded last.
            if (equipmentManagement == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("EQUIPMENT_ID"), euqipmentId));
            }
        }

        private void CheckExist(string guid, equipment_work_bench_setting setting)
        {
            // Overload for workbench settings. The message names the GUID that was requested.
            if (setting == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("GUID"), guid));
            }
        }

        private void CheckExist(equipment_management data, string euqipmentId)
        {
            // Overload for a loaded equipment. The caller supplies the code or ID shown in the
            // message.
            if (data == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("EQUIPMENT_ID"), euqipmentId));
            }
        }

        private void CheckEquipmentCargoAleadyExist(EquipmentCargoEditDTO equipmentCargoEditDTO)
        {
            // Throws when the current equipment already has a cargo row with this code. Codes are
            // unique only within one equipment.
            if (GetEquipmentCargoByCode(equipmentCargoEditDTO.CARGO_CODE) != null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]已存在"), C.R("CARGO_CODE"), equipmentCargoEditDTO.CARGO_CODE));
            }
        }

        private void CheckEquipmentCargoExist()
        {
            // The message shows the euqipmentId field from the last Init.
            if (equipmentCargo == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}不存在或已删除"), C.R("EQUIPMENT_ID"), euqipmentId, C.R("GUID")));
            }
        }

        /// <summary>
        /// 关联设备管理查询
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        public List<related_equipment_management> SearchRelatedEquipmentManagement(SearchParameters search)
        {
            // Returns one page of related-equipment links as selected by the search parameters.
            return _crud.GetByPage<related_equipment_management>(search, "").ToList();
        }

        /// <summary>
        /// 增加关联设备管理
        /// </summary>
        /// <param name="equipmentCode"></param>
        /// <param name="relatedEquipmentCodes"></param>
        public void SaveRelatedEquipmentManagement(string equipmentCode, List<string> relatedEquipmentCodes)
        {
            // Registers the requested codes with the cache first. BuildRelatedEquipmentManagement
            // later reads each code back through it.
            relatedData.RegisterEquipment(relatedEquipmentCodes.ToArray());
            var equipmentManagement = Get(equipmentCode);
            CheckExist(equipmentManagement, equipmentCode);
            // Only equipment whose pick mode is in canPickChooseModel may have related equipment.
            CheckPickChooseIsDasDps(equipmentManagement);
            // The codes already linked are combined with the new ones, so the type check below
            // covers the full set of links after saving.
            var equipmentCodes = _crud.GetQueryableByQuery<related_equipment_management>(r => r.EQUIPMENT_CODE == equipmentCode)
                .Select(s => s.RELATED_EQUIPMENT_CODE).ToList();
            if (relatedEquipmentCodes != null)
            {
                equipmentCodes.AddRange(relatedEquipmentCodes);
            }
            var equipmentTypes = GetEquipmentTypes(equipmentCodes);
            // Runs against the types of every linked code, old and new.
            CheckRelatedEquipmentTypes(equipmentManagement, equipmentTypes);
            // Builds links only for codes not yet linked to this equipment.
            var relatedEquipmentManagements = BuildRelatedEquipmentManagement(equipmentCode, relatedEquipmentCodes);
            // All new links are inserted in one batch and committed together.
            _crud.BatchInsert(relatedEquipmentManagements.ToArray());
            _unitofWork.Commit(true);
        }

        /// <summary>
        /// 删除关联设备
        /// </summary>
        /// <param name="guId"></param>
        public void DeleteRelatedEquipment(string guId)
        {
            // Deletes the link row by GUID. No commit is called in this method.
            _crud.Delete<related_equipment_management>(guId);
        }

        /// <summary>
        /// 根据关联编码集合生成关联设备
        /// </summary>
        /// <param name="equipmentCode"></param>
        /// <param name="relatedEquipmentCodes"></param>
        /// <returns></returns>
        private List<related_equipment_management> BuildRelatedEquipmentManagement(string equipmentCode, List<string> relatedEquipmentCodes)
        {
            List<related_equipment_management> result = new List<related_equipment_management>();
            // Finds which of the requested codes are already linked to this equipment.
            var existRelatedEquimentManagements =
                _crud.GetQueryableByQuery<related_equipment_management>(r => r.EQUIPMENT_CODE == equipmentCode && relatedEquipmentCodes.Contains(r.RELATED_EQUIPMENT_CODE))
                    .Select(s => s.RELATED_EQUIPMENT_CODE);
            // Except drops the codes already linked and also repeats within the input. For
            // example, input X, Y, X with Y already linked leaves only X.
            relatedEquipmentCodes = relatedEquipmentCodes.Except(existRelatedEquimentManagements).ToList();
            foreach (var relatedEquipment in relatedEquipmentCodes)
            {
                var related = new related_equipment_management();
                related.GUID = CommonMethod.GenerateGUID();
                // Each code is read from the cache. A code the cache cannot resolve throws before
                // anything is inserted.
                var data = relatedData.GetEquipment(relatedEquipment);
                CheckExist(data, relatedEquipment);
                related.Extend(data, "RELATED_");
                // EQUIPMENT_CODE is set after Extend, so the link always names the owning
                // equipment.
                related.EQUIPMENT_CODE = equipmentCode;
                result.Add(related);
            }
            return result;
        }

        /// <summary>
        /// 校验是否是DSA+DPS
        /// </summary>
        /// <param name="equipmentManagement"></param>
        private void CheckPickChooseIsDasDps(equipment_management equipmentManagement)
        {
            // ToEnum yields no value when PICK_CHOOSE_MODEL does not parse, and that case is
            // rejected the same way as a mode outside the allowed three.
            PickChooseModel? pickChooseModel = equipmentManagement.PICK_CHOOSE_MODEL.ToEnum<PickChooseModel>();
            if (!pickChooseModel.HasValue || !canPickChooseModel.Contains(pickChooseModel.Value))
            {
                throw new BusinessException("拣选模式必须是工作站拣+DAS，DPS+工作站播，DPS+DAS才允许添加关联设备");
            }
        }

        /// <summary>
        /// 校验工作站拣选模式下必须是DAS的拣选设备
        /// 校验DPS+DAS拣选模式下是否有一台DAS进行拣选
        /// </summary>
        /// <param name="equipmentManagement"></param>
        /// <param name="equipmentTypes"></param>
        public void CheckRelatedEquipmentTypes(equipment_management equipmentManagement,
            List<string> equipmentTypes)
        {
            var pickChooseModel = equipmentManagement.PICK_CHOOSE_MODEL.ToEnum<PickChooseModel>();
            Dictionary<PickChooseModel, List<string>> mustEquipmentTypes = new Dictionary<PickChooseModel, List<string>>()
            {
                {PickChooseModel.WorkstationPickDAS, new List<string> {"140"}},
                {PickChooseModel.DPSPickDAS, new List<string>{"130", "140"}}
            };
            // Pick modes without an entry in the table pass without any check. This includes
            // DPSPickWorkstationSort.
            if (!mustEquipmentTypes.ContainsKey(pickChooseModel.Value)) { return; }
            // True when at least one required type is absent from the list. For example,
            // DPSPickDAS needs "130" and "140", so a list holding only "140" leaves "130" and
            // throws.
            var isNotContainsAll =
                       mustEquipmentTypes[pickChooseModel.Value].Except(equipmentTypes).Any();
            // The message is chosen from a table keyed by pick mode. Both modes that reach this
            // point have an entry.
            if (equipmentTypes.IsEmpty() || isNotContainsAll)
            {
                throw new BusinessException(new Dictionary<PickChooseModel, string>()
                {
                {PickChooseModel.WorkstationPickDAS, "拣选模式:工作站拣+DAS必须包含DAS拣选"},
                {PickChooseModel.DPSPickDAS, "拣选模式:DPS+DAS必须包含DPS拣选,DAS拣选"}
                }[pickChooseModel.Value]);
            }
        }

        /// <summary>
        /// 获取设备类型
        /// </summary>
        /// <param name="equipmentCodes"></param>
        /// <returns></returns>
        public List<string> GetEquipmentTypes(List<string> equipmentCodes)
        {
            // Returns the distinct EQUIPMENT_TYPE values of the given codes. Codes with no
            // equipment row add nothing.
            return _crud.GetQueryableByQuery<equipment_management>(e => equipmentCodes.Contains(e.EQUIPMENT_CODE)).Select(s => s.EQUIPMENT_TYPE).Distinct().ToList();
        }

        public List<equipment_work_bench_setting> GetWorkBenchSetting(string equipmentCode)
        {
            // Returns every workbench setting of one equipment, across all modules.
            return _crud.GetByQuery<equipment_work_bench_setting>(a => a.EQUIPMENT_CODE == equipmentCode, true, false);
        }

        public equipment_work_bench_setting GetWorkBenchSettingById(string guid)
        {
            return _crud.GetByID<equipment_work_bench_setting>(guid);
        }

        public string CreateWorkBenchSetting(string equipmentCode, string module, string type, string jsonData)
        {
            // The checks run in order: the equipment exists, no setting exists yet for this code
            // and module, the JSON is valid. Only then is the row inserted and committed.
            var equipmentManagement = Get(equipmentCode);
            CheckExist(equipmentManagement, equipmentCode);
            CheckWorkBenchSettingExisted(equipmentCode, module);
            CheckWorkBenchSettingDataIsJson(equipmentCode, module, jsonData);
            var data = GenerateWorkBenSetting(equipmentCode, module, type, jsonData);
            UnitofWorkWrap.Insert(data);
            UnitofWorkWrap.Commit();
            return data.GUID;
        }

        public void EditWorkBenchSetting(string guid, string type, string jsonData)
        {
            // CheckExist with the GUID throws before data.EQUIPMENT_CODE is read.
            var data = GetWorkBenchSettingById(guid);
            CheckExist(guid, data);
            var equipmentManagement = Get(data.EQUIPMENT_CODE);
            CheckExist(equipmentManagement, data.EQUIPMENT_CODE);
            CheckWorkBenchSettingDataIsJson(data.EQUIPMENT_CODE, data.MODULE, jsonData);
            // Only the page config and type change. Code and module are kept, so the uniqueness
            // rule for a code and module pair still holds without a new check.
            data.PAGE_CONFIG = jsonData;
            data.TYPE = type;
            UnitofWorkWrap.Update(data);
            UnitofWorkWrap.Commit();
        }

        private void CheckWorkBenchSettingDataIsJson(string equipmentCode, string module, string jsonData)
        {
            // Rejects text that IsValidJson does not accept. The message names the equipment and
            // module.
            if (!jsonData.IsValidJson())
            {
                throw new BusinessException(string.Format(C.R("设备:[{0}],模块:[{1}]配置不是合法的JSON格式"), equipmentCode, module));
            }
        }

        /// <summary>
        /// 根据对象生成工作台配置
        /// </summary>
        /// <param name="module"></param>
        /// <param name="jsonData"></param>
        /// <returns></returns>
        private equipment_work_bench_setting GenerateWorkBenSetting(string equipmentCode, string module, string type, string jsonData)
        {
            // A new GUID is made for each call. The JSON is stored as given in PAGE_CONFIG.
            var data = new equipment_work_bench_setting
            {
                GUID = CommonMethod.GenerateGUID(),
                MODULE = module,
                EQUIPMENT_CODE = equipmentCode,
                PAGE_CONFIG = jsonData,
                TYPE = type
            };
            return data;
        }

        /// <summary>
        /// 校验设备配置是否存在
        /// </summary>
        /// <param name="equipmentCode"></param>
        /// <param name="module"></param>
        private void CheckWorkBenchSettingExisted(string equipmentCode, string module)
        {
            // Allows at most one setting per equipment code and module.
            if (_crud.Get<equipment_work_bench_setting>(a => a.EQUIPMENT_CODE == equipmentCode && a.MODULE == module) != null)
            {
                throw new BusinessException(string.Format(C.R("设备:[{0}],模块:[{1}]已存在设置不能重复创建"), equipmentCode, module));
            }
        }

        /// <summary>
        /// 生成工作台配置
        /// </summary>
        /// <param name="deviceType"></param>
        /// <param name="module"></param>
        /// <returns></returns>
        public WorkbenchOptions GenerateWorkbenchOptions(string deviceType, string module)
        {
            // The deviceType argument is compared with EQUIPMENT_CODE. Without a setting for that
            // code and module, the method returns null.
            var workBenchSetting = _crud.Get<equipment_work_bench_setting>(a => a.EQUIPMENT_CODE == deviceType && a.MODULE == module);
            if (workBenchSetting == null) { return null; }
            // The module decides the edit type, and that edit type controls how the stored config
            // is read into a data object.
            var editType = GenerateWorkBenchPageProcessor.GetWorkBenchDataEditType(module);
            var data = GenerateWorkBenchPageProcessor.GetWorkBenchData(module, workBenchSetting, editType) as IWorkBenchConfigEditDTO;
            // The options carry only EXECUTE_STATUS_TAG from the parsed config.
            var result = new WorkbenchOptions
            {
                StatusField = data.EXECUTE_STATUS_TAG
            };
            return result;
        }
    }
}
