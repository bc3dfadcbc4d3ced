/*
 * Imports areas, area details and user-to-area authorizations, and edits, queries and deletes
 * areas, area details and constraints for the warehouse management service. Most reads and saves
 * go through the injected BaseDataServiceEx, mapping between entities and DTOs. Deletes and
 * authorization changes use the unit of work directly and commit it. The three import methods
 * share one pattern: convert each row, validate it, insert or delete it, commit that row on its
 * own, and collect rejected rows with their messages. The detail and user imports resolve their
 * repositories and unit of work from a container chosen by the current warehouse.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using AutoMapper;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.DataBase;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.AutoGrid;
using SCM.Contract.Common;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SCM.WMS7.Service.LocationManage
{
    /// <summary>
    /// Holds no mutable state of its own beyond the injected collaborators, so each call works only
    /// through them and the session.
    /// </summary>
    public class AreaService : BaseService, IAreaService
    {
        private readonly BaseDataServiceEx _baseDataEx;
        private readonly UnitOfWork<scmwmsContext> _unitofWork;
        /// <summary>
        /// Generic repository used for key and predicate lookups, and for the single-row insert in
        /// the area import.
        /// </summary>
        private readonly CrudRepositoryBase _crud;
        /// <summary>
        /// Work context handed to CommonMethod.AutoFillModelData when common fields are filled on
        /// new rows.
        /// </summary>
        private readonly IWmsWorkContext _unity;
        private readonly UdfMethod _udfmethod;

        public AreaService(UnitOfWork<scmwmsContext> unitOfWork, BaseDataServiceEx baseDataEx, CrudRepositoryBase _crud, IWmsWorkContext unity, UdfMethod udfmethod)
        {
            _baseDataEx = baseDataEx;
            _unitofWork = unitOfWork;
            this._crud = _crud;
            _unity = unity;
            _udfmethod = udfmethod;
        }

        /// <summary>
        /// Runs two fills on the same object, the shared CommonMethod fill with the work context
        /// first and the base class fill second; the import and authorization methods call this
        /// before assigning their own specific fields.
        /// </summary>
        public void AutoFillModelData<T>(T oraModel)
        {
            CommonMethod.AutoFillModelData<T>(oraModel, _unity);
            base.AutoFillModelData(oraModel);
        }

        public List<AreaQueryDTO> GetQueryAreaDtoList(SearchParameters searchParameters)
        {
            return _baseDataEx.GetQueryModeList<area, AreaQueryDTO>(searchParameters);
        }

        public AreaQueryDTO GetAreaQueryDtoByAreaId(string areaId)
        {
            return _baseDataEx.GetEditModel<area, AreaQueryDTO>(areaId);
        }

        /// <summary>
        /// Each array's first element is taken as an area id; it must be non-null, since ToString
        /// is called on it. Always returns true, and the caches are cleared even when the list is
        /// empty.
        /// </summary>
        public bool DeleteAreaByAreaIds(List<object[]> areaIdList)
        {
            if (areaIdList.Count > 0)
            {
                foreach (object[] obj in areaIdList)
                {
                    string areaId = obj[0].ToString();
                    // Both tables are keyed by the same column name, so one column string serves
                    // both delete statements.
                    string column = "AREA_ID";
                    //先删除t_area_detail表的数据 0921
                    CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "AREA_DETAIL", column, areaId);
                    //再删除t_area表的数据 0921
                    CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "AREA", column, areaId);
                }
                // One commit covers every delete in the loop, so all listed areas are removed
                // together or the commit fails as a whole.
                _unitofWork.Commit();
            }
            // 清除缓存
            CacheMethod.ClearCache<area>();
            // Both caches are dropped because rows of both entity types were removed by raw SQL
            // above.
            CacheMethod.ClearCache<area_detail>();//缓存dbset
            return true;
        }

        /// <summary>
        /// 获取库位编辑的Dto实体
        /// </summary>
        /// <param name="areaId"></param>
        /// <returns></returns>
        public AreaEditDTO GetAreaEditDtoByAreaId(string areaId)
        {
            return _baseDataEx.GetEditModel<area, AreaEditDTO>(areaId);
        }

        public bool SaveAreaEditDto(AreaEditDTO model)
        {
            // The area is identified by AREA_ID alone; SaveModel receives it as the key.
            _baseDataEx.SaveModel<area, AreaEditDTO>(model, model.AREA_ID);
            return true;
        }

        /// <summary>
        /// 区域分区信息查询
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<AreaDetailQueryDTO> GetAreaDetailQueryList(SearchParameters searchParameters)
        {
            return this._baseDataEx.GetQueryModeList<area_detail, AreaDetailQueryDTO>(searchParameters);
        }

        public bool SaveAreaDetailDto(AreaDetailEditDTO model)
        {
            // Detail rows are identified by the pair AREA_ID and LINE_ID, passed in that order as
            // the key values.
            _baseDataEx.SaveModel<area_detail, AreaDetailEditDTO>(model, model.AREA_ID, model.LINE_ID);
            return true;
        }

        /// <summary>
        /// 区域分区信息删除
        /// </summary>
        /// <param name="exp"></param>
        /// <returns></returns>
        public bool DeleteAreaDetail(System.Linq.Expressions.Expression<Func<area_detail, bool>> exp)
        {
            // Deletes every area_detail row matching the predicate and always reports true.
            this._baseDataEx.Delete(exp);
            return true;
        }
        /// <summary>
        /// Returns all detail rows of one area straight from the repository, without DTO mapping.
        /// </summary>
        public List<area_detail> GetDetails(string areaId)
        {
            return _crud.GetByQuery<area_detail>(n => n.AREA_ID == areaId);
        }


        public ConstraintEditDTO GetConstraintEditDto(string constraintId)
        {
            return _baseDataEx.GetEditModel<constraints, ConstraintEditDTO>(constraintId);
        }
        public List<ConstraintQueryDTO> GetConstraintQueryDtoList(SearchParameters searchParameters)
        {
            return _baseDataEx.GetQueryModeList<constraints, ConstraintQueryDTO>(searchParameters);
        }

        /// <summary>
        /// The query runs on the constraints entity and is mapped to UserAreaQueryDTO.
        /// </summary>
        public List<UserAreaQueryDTO> GetUserAreaQueryDtoList(SearchParameters searchParameters)
        {
            return _baseDataEx.GetQueryModeList<constraints, UserAreaQueryDTO>(searchParameters);
        }


        /// <summary>
        /// Grants areaId to users in saveList who do not yet hold it, then refreshes cached
        /// permissions in the background. Example: users 1 and 2 already hold the area and saveList
        /// has 2 and 3, so only a row for 3 is inserted. Entries repeated inside saveList itself
        /// are not merged.
        /// </summary>
        public bool SetAuthorization(List<UserAreaQueryDTO> saveList, string areaId)
        {
            // Change detection is turned off before the bulk AddRange and is not turned back on
            // here, so it stays off for this context afterwards.
            _unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;

            var existList = _crud.GetByQuery<user_area>(q => q.AREA_ID == areaId);
            //清理掉已经授权过的
            var userinfoids = existList.Select(s => s.USER_INFO_ID).Distinct().ToList();
            saveList = saveList.Where(w => !userinfoids.Contains(w.USER_INFO_ID)).ToList();

            // Each remaining DTO becomes a user_area entity; AutoFillModelData then sets the
            // common fields before the rows are added.
            var userAreaList = WmsAutoMapper.Mapper.Map<List<UserAreaQueryDTO>, List<user_area>>(saveList);
            foreach (user_area model in userAreaList)
            {
                AutoFillModelData(model);
            }
            _unitofWork.DataContext.user_area.AddRange(userAreaList);
            _unitofWork.Commit();
            //授权变更，后台异步处理oes权限缓存刷新8月31日16点44分
            var sessionId = UserContext.GetUserSessionID();
            var loginuser = UserContext.GetLoginUser(sessionId);
            // The locations task and the areas task are started and not awaited, so the method
            // returns true before either refresh finishes.
            ScopedTask.Run(unity =>
            {
                var locs = CommonMethod.GetAuthorizationLocs(loginuser, sessionId);
                return locs;
            });
            ScopedTask.Run(unity =>
            {
                var areas = CommonMethod.GetAuthorizationAreas(loginuser, sessionId);
                return areas;
            });
            return true;
        }

        /// <summary>
        /// Removes the USER_AREA row for each user and areaId pair with a raw delete, commits once,
        /// and then starts the same two background permission refreshes as SetAuthorization.
        /// </summary>
        public bool CancelAuthorization(string areaId, List<string> userInfoIdList)
        {
            _unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;

            foreach (string userInfoId in userInfoIdList)
            {
                #region 删除外部授权
                // The column list and the value list are matched by position: USER_INFO_ID to
                // userInfoId and AREA_ID to areaId.
                var columnList = new List<string> { "USER_INFO_ID", "AREA_ID" };
                var columnValueList = new List<string> { userInfoId, areaId };
                CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "USER_AREA", columnList, columnValueList);
                #endregion
            }
            _unitofWork.Commit();
            //授权变更，后台异步处理oes权限缓存刷新
            var sessionId = UserContext.GetUserSessionID();
            var loginuser = UserContext.GetLoginUser(sessionId);
            ScopedTask.Run(unity =>
            {
                var locs = CommonMethod.GetAuthorizationLocs(loginuser, sessionId);
                return locs;
            });
            ScopedTask.Run(unity =>
            {
                var areas = CommonMethod.GetAuthorizationAreas(loginuser, sessionId);
                return areas;
            });
            return true;
        }


        /// <summary>
        /// 保存库区导入: like SaveImportAreaDetail, each row is checked and committed on its own and
        /// the rejected rows come back as [row, message] pairs.
        /// </summary>
        public List<object> SaveImportArea(List<object> objectList)
        {
            var reList = new List<object>();
            foreach (var obj in objectList)
            {
                // Each entry is cast to AreaImportDto and converted before validation; the
                // converted item is what goes into any rejection entry.
                var item = (obj as AreaImportDto).ToConvertValue<AreaImportDto>();
                try
                {
                    if (string.IsNullOrWhiteSpace(item.AREA_ID))
                    {
                        reList.Add(new List<object>() { item, string.Format(C.R("{0}不能为空"), C.R("AREA_ID")) });
                        continue;
                    }
                    // Because every accepted row is committed at once, a second row with the same
                    // AREA_ID in the same import finds the first one and is rejected as existing.
                    if (_crud.GetByID<area>(item.AREA_ID) != null)
                    {
                        reList.Add(new List<object>() { item, string.Format(C.R("{0}[{1}]已存在"), C.R("AREA_ID"), item.AREA_ID) });
                        continue;
                    }
                    var insertModel = new area();
                    WmsAutoMapper.Mapper.Map(item, insertModel);
                    AutoFillModelData(insertModel);
                    _crud.Insert(insertModel);
                    _unitofWork.Commit();
                }
                catch (Exception ex)
                {
                    // Any failure in mapping, filling, inserting or committing rejects only this
                    // row; rows committed earlier stay saved.
                    reList.Add(new List<object>() { item, ex.Message });
                }
            }
            return reList;
        }

        /// <summary>
        /// 保存导入
        /// </summary>
        public List<object> SaveImportAreaDetail(List<object> objectList)
        {
            // Imports area_detail rows: the area and the zone must both exist, the area and zone
            // pair must be new, and each new row gets the next LINE_ID within its area and
            // warehouse.
            var reList = new List<object>();
            var login = UserContext.GetLoginUser();
            var session = CacheManager.GetCache();
            var whgid = SessionEx.NewInstanceEachCall.GetSession<string>(Utility.SESSION_ID_WHGID);
            DTO_WMS_WAREHOUSE_INFO TempwhModel = null;
            // For the global warehouse, a copy of the global warehouse info is stamped with the
            // login user's ids and tenant and marked as default; otherwise the warehouse comes
            // from the session.
            if (CommonMethod.IsGlobalWh(whgid))
            {
                TempwhModel = CommonMethod.MapData<DTO_WMS_WAREHOUSE_INFO, DTO_WMS_WAREHOUSE_INFO>(CommonMethod.GetGlobalWhInfo(), new DTO_WMS_WAREHOUSE_INFO());
                TempwhModel.IS_DEFAULT = "Y";
                TempwhModel.USERINFOID = login.UserInfoId.ToString();
                TempwhModel.USER_ID = login.UserID;
                TempwhModel.TTID = login.TTID;
            }
            else
            {
                TempwhModel = CommonHelper.GetWarehouseFromSession();
            }

            // Repositories and the unit of work are resolved from the container for this warehouse
            // GID, with an empty key when no warehouse was found. The local _unitofWork hides the
            // injected field inside this method.
            var unityw = UnityTool.GetUnityContainer((TempwhModel != null ? TempwhModel.WH_GID : string.Empty));
            var _dbArea = unityw.Resolve<CrudRepository<area_detail>>();
            var _areadao = unityw.Resolve<CrudRepository<area>>();
            var _zonedao = unityw.Resolve<CrudRepository<zone>>();
            var _unitofWork = unityw.Resolve<UnitOfWork<scmwmsContext>>();
            for (int i = 0; i < objectList.Count; i++)
            {
                var item = (objectList[i] as AreaDetailImportDTO).ToConvertValue<AreaDetailImportDTO>();
                try
                {
                    //数据校验
                    if (string.IsNullOrWhiteSpace(item.AREA_ID) || string.IsNullOrWhiteSpace(item.ZONE_ID))
                    {
                        reList.Add(new List<object>() { item, C.R("StorageSpaceManagement_000784") });//库区编码，分区编码不能为空！
                        continue;
                    }
                    var area = _areadao.GetByID((item.AREA_ID));
                    if (area == null)
                    {
                        reList.Add(new List<object>() { item, $"{item.AREA_ID},{C.R("AREA_ID") + C.R("Outbound_000393")}!" });//库区编码不存在！
                        continue;
                    }
                    var zone = _zonedao.GetByID((item.ZONE_ID));
                    if (zone == null)
                    {
                        reList.Add(new List<object>() { item, $"{item.ZONE_ID},{C.R("ZONE_ID") + C.R("Outbound_000393")}!" });//分区编码不存在！
                        continue;
                    }
                    // The duplicate check matches AREA_ID and ZONE_ID only, not the warehouse.
                    var isExist = _dbArea.Get(r => r.AREA_ID == item.AREA_ID
                    && r.ZONE_ID == item.ZONE_ID);
                    if (isExist != null)
                    {
                        reList.Add(new List<object>() { item, $"{item.AREA_ID + "+" + item.ZONE_ID},{C.R("AREA_ID") + "+" + C.R("ZONE_ID") + C.R("SkuManage_000711")}!" });//已存在！
                        continue;
                    }

                    // The next line number is the highest LINE_ID among this area's rows in the
                    // current warehouse, plus one. Example: rows with 1, 2 and 5 give 6, and no
                    // rows give 1. Since each row is committed, two rows for one area in the same
                    // file get consecutive numbers.
                    var maxLine = _dbArea.GetByQuery(r => r.AREA_ID == item.AREA_ID
                           && r.WH_ID == TempwhModel.WH_GID).OrderByDescending(r => r.LINE_ID).FirstOrDefault();
                    decimal line;
                    if (maxLine == null)
                    {
                        line = 1;
                    }
                    else
                    {
                        line = maxLine.LINE_ID + 1;
                    }
                    var insertModel = new area_detail();
                    WmsAutoMapper.Mapper.Map(item, insertModel);
                    // Common fields are filled first, so the LINE_ID, WH_ID and ZONE_NAME set
                    // after it are the values that get saved.
                    AutoFillModelData(insertModel);
                    insertModel.LINE_ID = line;
                    insertModel.WH_ID = TempwhModel.WH_GID;
                    // The zone name is copied from the zone record, not taken from the imported
                    // row.
                    insertModel.ZONE_NAME = zone.ZONE_NAME;

                    _dbArea.Insert(insertModel);
                    _unitofWork.Commit();

                }
                catch (Exception ex)
                {
                    reList.Add(new List<object>() { item, ex.Message });
                }
            }
            return reList;

        }

        /// <summary>
        /// 保存导入
        /// </summary>
        public List<object> SaveImportUserArea(List<object> objectList)
        {
            // Applies a Y or N authorization flag per area and user account row against a snapshot
            // of current authorizations, built once before any row is processed.
            var reList = new List<object>();
            var login = UserContext.GetLoginUser();
            var session = CacheManager.GetCache();
            var whgid = SessionEx.NewInstanceEachCall.GetSession<string>(Utility.SESSION_ID_WHGID);
            DTO_WMS_WAREHOUSE_INFO whModel = null;
            if (CommonMethod.IsGlobalWh(whgid))
            {
                whModel = CommonMethod.MapData<DTO_WMS_WAREHOUSE_INFO, DTO_WMS_WAREHOUSE_INFO>(CommonMethod.GetGlobalWhInfo(), new DTO_WMS_WAREHOUSE_INFO());
                whModel.IS_DEFAULT = "Y";
                whModel.USERINFOID = login.UserInfoId.ToString();
                whModel.USER_ID = login.UserID;
                whModel.TTID = login.TTID;
            }
            else
            {
                whModel = CommonHelper.GetWarehouseFromSession();
            }

            var unityw = UnityTool.GetUnityContainer((whModel != null ? whModel.WH_GID : string.Empty));
            var _dbUserArea = unityw.Resolve<CrudRepository<user_area>>();
            var _areadao = unityw.Resolve<CrudRepository<area>>();
            var _unitofWork = unityw.Resolve<UnitOfWork<scmwmsContext>>();

            // Each read of SimpleSearchParameters builds a new object, so p1 and p2 carry separate
            // condition lists. p1 selects the tenant's users and p2 the tenant's users for this
            // warehouse.
            var p1 = SimpleSearchParameters;
            p1.QueryModel.Items.Add(new ConditionItem() { Field = "TTID", Method = QueryMethod.Equal, Value = login.TTID });
            var usreInfoList = SCMRoleManageClinet.GetInstance().GetUsers(p1);
            var p2 = SimpleSearchParameters;
            p2.QueryModel.Items.Add(new ConditionItem() { Field = "TTID", Method = QueryMethod.Equal, Value = login.TTID });
            p2.QueryModel.Items.Add(new ConditionItem() { Field = "WH_GID", Method = QueryMethod.Equal, Value = whModel.WH_GID });
            var userWareList = SCMRoleManageClinet.GetInstance().GetUsersByWareHouse(p2);

            var reUserAreaList = new List<UserAreaQueryDTO>();

            var userAreaImportDTOList = new List<UserAreaImportDTO>();
            objectList.ForEach(o =>
            {
                userAreaImportDTOList.Add((o as UserAreaImportDTO).ToConvertValue<UserAreaImportDTO>());
            });

            // Existing user_area rows are loaded in one query for all distinct imported area ids,
            // then mapped to DTOs so they can be flagged below.
            var allAreaIds = userAreaImportDTOList.Select(r => r.AREA_ID).Distinct().ToList();
            var areaUserList = _dbUserArea.GetByQuery(r => allAreaIds.Contains(r.AREA_ID));
            var userAreaList = WmsAutoMapper.Mapper.Map<List<user_area>, List<UserAreaQueryDTO>>(areaUserList);

            // For every imported area and every warehouse user, the snapshot gets one entry: an
            // existing row marked Y, or a new entry marked N. Example: two areas and three
            // warehouse users give up to six entries.
            allAreaIds.ForEach(areaId =>
            {
                foreach (var item in userWareList)
                {
                    // The numeric id is used to find the user in the tenant list, while the string
                    // USERINFOID is compared against the existing authorization rows.
                    var userinfoid = Convert.ToInt32(item.USERINFOID);
                    var userinfo = userAreaList.FirstOrDefault(r => r.USER_INFO_ID == item.USERINFOID && r.AREA_ID == areaId);
                    if (userinfo != null)
                    {
                        userinfo.IS_AUTHORIZATION = YesOrNo.Y;
                    }
                    else
                    {
                        userinfo = new UserAreaQueryDTO();
                        userinfo.USER_INFO_ID = item.USERINFOID;
                        userinfo.USER_ID = item.USER_ID;
                        var user = usreInfoList.FirstOrDefault(f => f.UserInfoId == userinfoid);
                        // A warehouse user missing from the tenant list gets no snapshot entry for
                        // this area, so that user's import rows later fail with the
                        // record-not-found message.
                        if (user == null) continue;
                        userinfo.USER_NAME = user.UserName;
                        userinfo.IS_AUTHORIZATION = YesOrNo.N;
                        userinfo.AREA_ID = areaId;
                    }

                    reUserAreaList.Add(userinfo);
                }
            }
            );

            for (int i = 0; i < objectList.Count; i++)
            {
                var item = (objectList[i] as UserAreaImportDTO).ToConvertValue<UserAreaImportDTO>();
                try
                {
                    //数据校验
                    if (string.IsNullOrWhiteSpace(item.AREA_ID) || string.IsNullOrWhiteSpace(item.USER_ID))
                    {
                        reList.Add(new List<object>() { item, C.R("StorageSpaceManagement_000785") });//库区编码，用户账户不能为空！
                        continue;
                    }
                    var area = _areadao.GetByID((item.AREA_ID));
                    if (area == null)
                    {
                        reList.Add(new List<object>() { item, $"{item.AREA_ID},{C.R("AREA_ID") + C.R("Outbound_000393")}!" });//库区编码不存在！
                        continue;
                    }
                    // Rows are matched to the snapshot by user account (USER_ID), not by user info
                    // id.
                    var userInfo = reUserAreaList.FirstOrDefault(r => r.AREA_ID == item.AREA_ID
                    && r.USER_ID == item.USER_ID);
                    if (userInfo == null)
                    {
                        reList.Add(new List<object>() { item, $"{item.AREA_ID+"+"+item.USER_ID},{C.R("AREA_ID") +"+"+C.R("USER_ID")+ C.R("Outbound_000393")}!" });//查询不到记录！
                        continue;
                    }
                    var insertModel = new user_area();
                    // The mapped and filled entity is used only on the insert branch; the delete
                    // uses the snapshot's USER_INFO_ID.
                    WmsAutoMapper.Mapper.Map(item, insertModel);
                    AutoFillModelData(insertModel);
                    // Only a change of state is written: N over Y deletes, Y over N inserts, and
                    // an equal flag leaves the row as it is. The snapshot is not updated after a
                    // write.
                    if (item.IS_AUTHORIZATION == YesOrNo.N)
                    {
                        if (userInfo.IS_AUTHORIZATION == YesOrNo.Y)
                        {
                            _dbUserArea.Delete(r => r.USER_INFO_ID == userInfo.USER_INFO_ID
                            && r.AREA_ID == item.AREA_ID);
                            _unitofWork.Commit();
                        }
                    }
                    else
                    {
                        if (userInfo.IS_AUTHORIZATION == YesOrNo.N)
                        {
                            insertModel.USER_INFO_ID = userInfo.USER_INFO_ID;
                            insertModel.USER_NAME = userInfo.USER_NAME;
                            _dbUserArea.Insert(insertModel);
                            _unitofWork.Commit();
                        }
                    }
                }
                catch (Exception ex)
                {
                    reList.Add(new List<object>() { item, ex.Message });
                }
            }
            return reList;

        }
        /// <summary>
        /// One unsorted page of up to 99999 rows, so each lookup that uses it fetches its result in
        /// a single page.
        /// </summary>
        private SearchParameters SimpleSearchParameters
        {
            get
            {
                var page = new PageInfo { CurrentPage = 1, IsPaging = true, PageSize = 99999, SortDirection = "", SortField = "", TotalCount = 0 };
                var p = new SearchParameters { PageInfo = page };
                return p;
            }
        }
    }
}
