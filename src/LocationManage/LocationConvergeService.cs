/*
 * Maintains convergence locations (location_converge rows) and their order-filter rules, and picks
 * which of them may serve a given order or wave. The CRUD-style methods (save, delete, free,
 * import, enable/disable, edit-DTO load) each commit through the shared unit of work. The stateful
 * part runs in a set order: Init loads one row into locConverge and clears any pending UDF, and
 * then Section, Occupy or ChangeUdf change that row in memory without committing, so the caller's
 * unit of work must commit. RuleSetFilter and FilterLocationConverge narrow candidate lists in
 * place, first by fixed order fields and stored filter rules, then by use in other waves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Quantum;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.BaseControl.Ext;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Model;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.LocationManage
{
    /// <summary>
    /// BI抽货合流IService
    /// </summary>
    public class LocationConvergeService : BaseService, ILocationConvergeService
    {
        /// <summary>
        /// IBaseDataServiceEx
        /// </summary>
        private BaseDataServiceEx _baseDataEx;

        /// <summary>
        /// 工作单元
        /// </summary>
        private UnitOfWork<scmwmsContext> _unitofWork;

        /// <summary>
        /// Crud
        /// </summary>
        private CrudRepositoryBase _crud;

        /// <summary>
        /// 环境变量
        /// </summary>
        private IWmsWorkContext _unity;

        /// <summary>
        /// UdfMethod
        /// </summary>
        private UdfMethod _udfmethod;

        /// <summary>
        /// 集货位Id
        /// </summary>
        private string locConvergeId;

        /// <summary>
        /// 集货位
        /// </summary>
        private location_converge locConverge;

        /// <summary>
        /// 集货位
        /// </summary>
        public location_converge LocConverge
        {
            // Stays null until Init runs, and is also null when Init's id matched no row.
            get
            {
                return locConverge;
            }
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        public LocationConvergeService(BaseDataServiceEx baseDataEx, UnitOfWork<scmwmsContext> unitOfWork,
            CrudRepositoryBase _crud, IWmsWorkContext unity, UdfMethod udfmethod)
        {
            _baseDataEx = baseDataEx;
            _unitofWork = unitOfWork;
            // The parameter has the same name as the field, so the this. qualifier is needed;
            // without it the parameter would be assigned to itself and the field would stay null.
            this._crud = _crud;
            _unity = unity;
            _udfmethod = udfmethod;
        }

        /// <summary>
        /// 保存正式集货位
        /// </summary>
        /// <param name="locationConvergeEdit"></param>
        /// <returns></returns>
        public bool SaveLocationConverge(LocationConvergeEditDTO locationConvergeEdit)
        {
            // The id is kept here because it is reused below to delete the existing filter rows of
            // this location.
            string convergeid = locationConvergeEdit.LOC_CONVERGE;
            // A null result means the location is new, which decides between the insert and update
            // branches.
            var model = _crud.GetByID<location_converge>(convergeid);

            // 如果新增的DTO中是空,就设为N
            if (string.IsNullOrEmpty(locationConvergeEdit.IS_ACTIVE))
            {
                // A new location saved without an IS_ACTIVE value therefore starts inactive.
                locationConvergeEdit.IS_ACTIVE = "N";
            }

            //如果集货位不存在则新增
            if (model == null)
            {
                model = new location_converge();
                WmsAutoMapper.Mapper.Map(locationConvergeEdit, model);
                AutoFillModelData(model);
                model.ConvertNULL(true);
                // Only the new row is passed to Insert.
                _crud.Insert(model);
            }
            else//如果集货位已存在则更新
            {
                // No Update or Insert call is made in this branch. Only the fields of the instance
                // returned by GetByID are overwritten from the DTO.
                WmsAutoMapper.Mapper.Map(locationConvergeEdit, model);
                AutoFillModelData(model);
                model.ConvertNULL(true);
            }

            //编辑时删除原有订单约束
            _crud.Delete<location_converge_order_filter>(c => c.LOC_CONVERGE == convergeid);

            // Filters are replaced rather than merged. Every existing row for convergeid was
            // marked for deletion just above, and the DTO list becomes the full new set. A null or
            // empty list leaves the location with no filters.
            var orderFilterList = locationConvergeEdit.location_converge_order_filter;

            if (orderFilterList != null && orderFilterList.Count > 0)
            {
                foreach (LocationConvergeOrderFilterEditDTO filter in orderFilterList)
                {
                    // A rule missing its field, table or operator throws before Commit, so neither
                    // the location change nor the filter delete is committed by this method.
                    CheckOrderFilterRequire(filter);
                    location_converge_order_filter model1 = new location_converge_order_filter();
                    WmsAutoMapper.Mapper.Map(filter, model1);
                    AutoFillModelData(model1);
                    model1.ConvertNULL(true);
                    _crud.Insert(model1);
                }
            }

            // One Commit covers the location row, the filter deletions and the filter inserts
            // together.
            _unitofWork.Commit();
            return true;
        }

        /// <summary>
        /// 检查订单约束
        /// </summary>
        /// <param name="filter"></param>
        private void CheckOrderFilterRequire(LocationConvergeOrderFilterEditDTO filter)
        {
            if (string.IsNullOrEmpty(filter.FILTER_FIELD))
            {
                throw new BusinessException("订单约束字段不能为空");
            }

            if (string.IsNullOrEmpty(filter.FILTER_TABLE))
            {
                throw new BusinessException("订单约束表名不能为空");
            }

            if (string.IsNullOrEmpty(filter.OPERATOR))
            {
                throw new BusinessException("订单约束运算符不能为空");
            }
        }

        /// <summary>
        /// 删除正式集货位
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        public List<SyncResult> DeleteLocationConverge(List<string> ids)
        { 
            // Each id is handled on its own and gets exactly one result row, Y or N, so the caller
            // can match results to ids.
            var result = new List<SyncResult>();
            foreach (string id in ids)
            {
                // Any exception for an id becomes an N row carrying the exception message, and the
                // loop carries on with the next id.
                try 
                {
                    //根据【集货位ID】获取集货位
                    var model = _crud.GetByID<location_converge>(id);
                    //如果状态是"10 空闲"则删除
                    if (model.LOC_CONVERGE_STATUS == 10)
                    {
                        List<string> fieldKeys = new List<string>() { "LOC_CONVERGE" };
                        List<string> fieldValueArr = new List<string>() { id };
                        // The location row and its filter rows are both deleted by the
                        // LOC_CONVERGE key through SQL commands. Committing per id means earlier
                        // deletions persist even if a later id fails.
                        CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "location_converge", fieldKeys, fieldValueArr, null);
                        CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "location_converge_order_filter", fieldKeys, fieldValueArr, null);
                        _unitofWork.Commit();
                        result.Add(new SyncResult() { WH_ID = "", DATA_ID = id, DATA_LINE_ID = "", IS_OK = "Y", ERROR_MSG = "" });
                    }
                    else
                    {
                        result.Add(new SyncResult() { WH_ID = "", DATA_ID = id, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("Location_000001") });
                    } 
                }
                catch (Exception ex)
                {
                    result.Add(new SyncResult() { WH_ID = "", DATA_ID = id, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = ex.Message });
                }
            }
            return result;
        }

        /// <summary>
        /// 设置集货位为空闲状态
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        public List<SyncResult> SetfreeLocationConverge(List<string> ids)
        {
            // Works like DeleteLocationConverge, with one result row per id and a commit per id,
            // but it changes status instead of deleting.
            var returnsyncRsult = new List<SyncResult>();
            foreach (string id in ids)
            {
                try
                {
                    //根据【集货位ID】获取集货位内容
                    var Model = _crud.GetByID<location_converge>(id);
                    //若集货位“已分配(25)"或者"推荐的集货位(30)
                    if (Model.LOC_CONVERGE_STATUS == 25 || Model.LOC_CONVERGE_STATUS == 30)
                    {
                        Dictionary<string, string> kvmodel = new Dictionary<string, string>();
                        kvmodel.Add("LOC_CONVERGE_STATUS", "10");
                        List<string> fieldKeys = new List<string>() { "LOC_CONVERGE" };
                        List<string> fieldValueArr = new List<string>() { id };
                        // The status is set through an UPDATE command on LOC_CONVERGE, not on the
                        // loaded entity, so the other fields are not written.
                        CommonMethod.ExecuteUpdateSqlCommand(_unitofWork, "location_converge", kvmodel, fieldKeys, fieldValueArr);
                        _unitofWork.Commit();
                        returnsyncRsult.Add(new SyncResult() { WH_ID = "", DATA_ID = id, DATA_LINE_ID = "", IS_OK = "Y", ERROR_MSG = "" });
                    }
                    else
                    {
                        returnsyncRsult.Add(new SyncResult() { WH_ID = "", DATA_ID = id, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("Location_000002") });
                    }
                }
                catch (Exception ex)
                {
                    returnsyncRsult.Add(new SyncResult() { WH_ID = "", DATA_ID = id, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = ex.Message });
                }
            }
            return returnsyncRsult;
        }

        /// <summary>
        /// 获取正式集货位编辑DTO
        /// </summary>
        /// <param name="locationConvergeID"></param>
        /// <returns></returns>
        public LocationConvergeEditDTO GetLocationConvergeEdit(string locationConvergeID)
        {
            // Loads the header through the base-data helper, then adds the filter rows separately
            // because they live in their own table.
            LocationConvergeEditDTO locationConvergeEdit = _baseDataEx.GetEditModel<location_converge, LocationConvergeEditDTO>(locationConvergeID);
            //获取订单约束
            List<location_converge_order_filter> filterModelList = _crud.GetQueryableByQuery<location_converge_order_filter>(c => c.LOC_CONVERGE == locationConvergeID)
                .OrderBy(o => o.SEQ_NO).ToList();
            if (filterModelList != null && filterModelList.Count > 0)
            {
                List<LocationConvergeOrderFilterEditDTO> filterEditList = new List<LocationConvergeOrderFilterEditDTO>();
                WmsAutoMapper.Mapper.Map(filterModelList, filterEditList);
                // The rows are appended to the list the DTO already carries.
                locationConvergeEdit.location_converge_order_filter.AddRange(filterEditList);
            }
            return locationConvergeEdit;
        }

        /// <summary>
        /// 从模板导入集货位数据
        /// </summary>
        /// <param name="LocationConvergeList"></param>
        /// <returns></returns>
        public List<object> ImportLocationConverge(string operation, List<object> LocationConvergeList)
        {
            List<object> result = new List<object>();
            foreach (object objItem in LocationConvergeList)
            {
                // Each item is cast to LocationConvergeQueryDTO and converted. An item that yields
                // null skips the checks and only reaches the Commit.
                LocationConvergeQueryDTO ConDto = (objItem as LocationConvergeQueryDTO).ToConvertValue<LocationConvergeQueryDTO>(false, 5);
                try
                {
                    if (ConDto != null)
                    {
                        if (!string.IsNullOrEmpty(ConDto.LOC_CONVERGE))
                        {
                            // The code must match an active location whose usage is CollectLoc.
                            // Any other location code is rejected with Location_000003, which is
                            // formatted with the code.
                            location locModel = _crud.GetByQuery<location>(s => s.LOC == ConDto.LOC_CONVERGE && s.IS_ACTIVE == "Y" && s.LOC_USAGE_SC == "CollectLoc").FirstOrDefault();
                            //如果基础数据中不存在该库位则记录错误
                            if (locModel == null)
                            {
                                // Each failure is reported as a two-element list holding the DTO
                                // and the message, so the caller can show which row failed and
                                // why.
                                result.Add(new List<object>() { ConDto, string.Format(C.R("Location_000003"), ConDto.LOC_CONVERGE) });
                                continue;
                            }
                            location_converge locConvergeModel = WmsAutoMapper.Mapper.Map<LocationConvergeQueryDTO, location_converge>(ConDto);
                            //转换null
                            locConvergeModel.ConvertNULL(true);
                            AutoFillModelData(locConvergeModel);
                            // The import only inserts. There is no check here for an existing
                            // location_converge with the same code, so a duplicate surfaces
                            // through the exception path below.
                            _crud.Insert(locConvergeModel);
                        }
                        else
                        {
                            result.Add(new List<object>() { ConDto, C.R("Location_000004") });
                            continue;
                        }
                    }
                    // Committing per item lets good rows be saved even when other rows in the same
                    // import fail.
                    _unitofWork.Commit();
                }
                catch (Exception ex)
                {
                    // The exception text is appended to the Location_000005 prefix, and the import
                    // moves on to the next row.
                    result.Add(new List<object>() { ConDto, C.R("Location_000005") + ex.Message });
                    continue;
                }
            }
            // The cached location data is cleared once, after all rows have been processed.
            CacheMethod.ClearCache<location>();
            return result;
        }

        /// <summary>
        /// 批量禁用集货位
        /// </summary>
        /// <param name="idList"></param>
        public void BatchDisableEnableLoctionConverge(List<string> idList, string isActive)
        {
            // A null or empty id list is rejected before any query runs.
            CheckParam(idList);
            // Ids that match no row are dropped silently, so only existing locations are updated.
            List<location_converge> modelList = _crud.GetByQuery<location_converge>(p => idList.Contains(p.LOC_CONVERGE));
            // The whole batch is validated before any row changes. One inconsistent row aborts
            // everything, and nothing is committed.
            CheckIsActiveConsistent(modelList, isActive);
            foreach (location_converge model in modelList)
            {
                // isActive has already been limited to Y or N by the consistency check.
                model.IS_ACTIVE = isActive;
                AutoFillModelData(model);
                _crud.Update(model);
            }
            _unitofWork.Commit();
        }

        /// <summary>
        /// For Y the batch is rejected if any row is already Y. For N it is rejected if any row is
        /// already N or empty. Any other value throws. For example, enabling ids A and B when B is
        /// already Y throws, and A is not changed either.
        /// </summary>
        private void CheckIsActiveConsistent(List<location_converge> locConvergeList, string isActive)
        {
            var isActive_desc = "Y".Equals(isActive) ? C.R("禁用") : C.R("启用");
            if ("Y".Equals(isActive))
            {
                if (locConvergeList.Any(p => p.IS_ACTIVE == "Y"))
                {
                    throw new BusinessException(string.Format(C.R("存在非{0}状态的集货位"), isActive_desc));
                }
            }
            else if ("N".Equals(isActive))
            {
                if (locConvergeList.Any(p => p.IS_ACTIVE == "N" || string.IsNullOrEmpty(p.IS_ACTIVE)))
                {
                    throw new BusinessException(string.Format(C.R("存在非{0}状态的集货位"), isActive_desc));
                }
            }
            else
            {
                throw new BusinessException(string.Format(C.R("传入参数{0}非法,isActive"), isActive));
            }
        }

        private void CheckParam(List<string> idList)
        {
            // Guards BatchDisableEnableLoctionConverge, so the id query never runs with a null
            // list.
            if (null == idList || !idList.Any())
            {
                throw new BusinessException(C.R("集货位传入参数有误"));
            }
        }

        /// <summary>
        /// 将集货位设置空闲状态
        /// </summary>
        /// <param name="locConvergeModelList">集货位列表</param>
        public void FreeLocConverge(List<location_converge> locConvergeModelList)
        {
            // No status is checked here. Every row passed in is set to Free, stamped and updated,
            // and one Commit covers the whole list.
            foreach (location_converge model in locConvergeModelList)
            {
                model.LOC_CONVERGE_STATUS = LocConvergeStatus.Free;
                AutoFillModelData(model);
                _crud.Update(model);
            }
            _unitofWork.Commit();
        }

        #region 集货位对象信息

        /// <summary>
        /// 初始化
        /// </summary>
        public void Init(string locConvergeId)
        {
            // The id is stored separately so that the error messages can still name it when no row
            // was found.
            this.locConvergeId = locConvergeId;
            locConverge = Get(locConvergeId);
            // Clearing the pending UDF stops a UDF set for an earlier location from being applied
            // to this one.
            Reset();
        }

        /// <summary>
        /// 重置
        /// </summary>
        private void Reset()
        {
            _udf = null;
        }

        /// <summary>
        /// 获取集货位
        /// </summary>
        public location_converge Get(string locConvergeId)
        {
            // Returns null when no row has this id, and CheckExist turns that null into an error.
            return _crud.GetByID<location_converge>(locConvergeId);
        }

        /// <summary>
        /// 检查集货位是否存在
        /// </summary>
        public void CheckExist()
        {
            // Must be called before CheckStatus or any of the state changes, because those read
            // locConverge without checking it for null.
            if (locConverge == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"),
                    C.R("LOC_CONVERGE"), locConvergeId));
            }
        }

        /// <summary>
        /// 检查集货位状态是否为空闲
        /// </summary>
        public void CheckStatusIsFree()
        {
            CheckStatus(LocConvergeStatus.Free);
        }

        /// <summary>
        /// 检查集货位状态是否符合
        /// </summary>
        /// <param name="status">状态</param>
        private void CheckStatus(int status)
        {
            // The message shows the expected status name looked up from the LOC_CONVERGE_STATUS
            // system code, not the current status.
            if (locConverge.LOC_CONVERGE_STATUS != status)
            {
                var sysCodeSetting = new SysCodeSetting(SysCodeSetting.LOC_CONVERGE_STATUS);
                throw new BusinessException(string.Format(C.R("{0}[{1}]状态不是{2}"),
                    C.R("LOC_CONVERGE"), locConvergeId, sysCodeSetting.GetDetailName(status.ToString())));
            }
        }

        #endregion

        #region 集货位状态切换

        /// <summary>
        /// 分配
        /// </summary>
        public void Section(bool? isForce = null)
        {
            // Existence is always checked, even when isForce is true.
            CheckExist();
            // Only an explicit true skips the Free check. Both null and false still require the
            // location to be Free.
            if (isForce == null || !isForce.Value)
            {
                CheckStatus(LocConvergeStatus.Free);
            }
            locConverge.LOC_CONVERGE_STATUS = LocConvergeStatus.Section;

            // Applies any UDF set since Init before the audit fields are filled. Nothing is
            // committed here.
            UpdateUdf();
            AutoFillModelData(locConverge);
        }

        /// <summary>
        /// 占用
        /// </summary>
        public void Occupy()
        {
            // This overload expects the location to be Free.
            Occupy(LocConvergeStatus.Free);
        }

        /// <summary>
        /// 占用
        /// </summary>
        /// <param name="current">
        /// 当前状态
        /// 用于防并发
        /// </param>
        public void Occupy(int current)
        {
            CheckExist();
            // The caller passes the status it read earlier. If the loaded row is now in a
            // different status, the call fails instead of occupying a location someone else has
            // taken.
            CheckStatus(current);
            locConverge.LOC_CONVERGE_STATUS = LocConvergeStatus.Occupy;
            UpdateUdf();
            AutoFillModelData(locConverge);
        }

        #endregion

        #region Udf管理

        /// <summary>
        /// Udf对象
        /// </summary>
        UDFSettingDTO _udf;

        /// <summary>
        /// 设置Udf对象
        /// </summary>
        /// <param name="udf">Udf对象</param>
        public void SetUdf(UDFSettingDTO udf)
        {
            // The UDF is only stored here. It is written to the location by the next Section,
            // Occupy or ChangeUdf call.
            _udf = udf;
        }

        /// <summary>
        /// 修改UDF字段值 of the location loaded by Init; like Section and Occupy it leaves the
        /// commit to the caller's unit of work. A null udf changes nothing.
        /// </summary>
        public void ChangeUdf(UDFSettingDTO udf)
        {
            // A null udf returns before CheckExist, so even an uninitialized instance does not
            // throw.
            if (udf == null)
            {
                return;
            }
            CheckExist();
            SetUdf(udf);
            UpdateUdf();
            AutoFillModelData(locConverge);
        }

        /// <summary>
        /// 更新Udf对象
        /// </summary>
        void UpdateUdf()
        {
            // After Init, or with no SetUdf call, _udf is null and nothing is applied.
            if (_udf != null)
            {
                // Applies the pending UDF through Extend with the "LOC_" prefix.
                locConverge.Extend(_udf, "LOC_");
            }
        }

        #endregion

        #region 集货位规则匹配

        /// <summary>
        /// 搜索集货位
        /// </summary>
        /// <param name="search">查询参数</param>
        /// <param name="orderFilter">订单约束</param>
        /// <returns>集货位</returns>
        public List<SCM.WMS7.Model.Models.location_converge> Search(SearchParameters search, RuleSetOrderFilterDTO orderFilter = null)
        {
            List<SCM.WMS7.Model.Models.location_converge> list = _crud.Search<SCM.WMS7.Model.Models.location_converge>(search).ToList();
            // The list is narrowed in place after the search. A null orderFilter returns the
            // search result unchanged.
            RuleSetFilter(list, orderFilter);
            return list;
        }

        /// <summary>
        /// 根据集货位规则筛选集货位列表
        /// </summary>
        /// <param name="list">集货位列表</param>
        /// <param name="orderFilter">订单约束</param>
        public void RuleSetFilter(List<SCM.WMS7.Model.Models.location_converge> list, RuleSetOrderFilterDTO orderFilter)
        {
            if (orderFilter == null)
            {
                return;
            }
            SCM.WMS7.Model.Models.v_shipping_list order = null;
            // A preloaded order is used as is. Otherwise the order is looked up by OrdeId in
            // v_shipping_list.
            if (orderFilter.Order != null)
            {
                order = orderFilter.Order;
            }
            else
            {
                var model = _crud.GetQueryableByQuery<SCM.WMS7.Model.Models.v_shipping_list>(n => n.SHIPPING_ORDER_ID == (orderFilter.OrdeId)).AsNoTracking().FirstOrDefault();
                if (model == null)
                {
                    // An unknown order leaves no candidate, because the list is emptied. The loop
                    // below then has nothing to check, and the Count check returns early.
                    list.Clear();
                }
                else
                {
                    // The row read without tracking is mapped onto a new v_shipping_list instance
                    // of the same type.
                    order = WmsAutoMapper.Mapper.Map<SCM.WMS7.Model.Models.v_shipping_list, SCM.WMS7.Model.Models.v_shipping_list>(model);
                }
            }
            //固定条件过滤
            List<SCM.WMS7.Model.Models.location_converge> removeFixed = new List<SCM.WMS7.Model.Models.location_converge>();
            foreach (SCM.WMS7.Model.Models.location_converge lc in list)
            {
                // A blank fixed field on the location matches any order. For example, a location
                // with CUSTOMER_ID C1 and an empty CARRIER_ID is removed for an order of customer
                // C2, but it is kept for customer C1 whatever the carrier.
                if (!string.IsNullOrEmpty(lc.CUSTOMER_ID) && lc.CUSTOMER_ID != order.CUSTOMER_ID)
                {
                    removeFixed.Add(lc);
                    continue;
                }
                if (!string.IsNullOrEmpty(lc.CARRIER_ID) && lc.CARRIER_ID != order.CARRIER_ID)
                {
                    removeFixed.Add(lc);
                    continue;
                }
                if (!string.IsNullOrEmpty(lc.ROUTE) && lc.ROUTE != order.ROUTE)
                {
                    removeFixed.Add(lc);
                    continue;
                }
                if (!string.IsNullOrEmpty(lc.STOP) && lc.STOP != order.STOP)
                {
                    removeFixed.Add(lc);
                    continue;
                }
            }
            // Removals are collected first and applied after the loop, because the list cannot be
            // changed while foreach is enumerating it.
            if (removeFixed.Count > 0)
            {
                list.RemoveAll(removeFixed);
            }
            if (list.Count == 0)
            {
                return;
            }

            List<string> locConvergeIds = list.Select(n => n.LOC_CONVERGE).Distinct().ToList();

            List<string> removeLocConvergeIds = new List<string>();
            // All filter rows for the remaining locations are loaded in one query and grouped by
            // location. A location with no rules forms no group, so it is never removed in this
            // step.
            var orderFilterGrouping = _crud.GetQueryableByQuery<location_converge_order_filter>(n => locConvergeIds.Contains(n.LOC_CONVERGE))
                                                    .AsNoTracking()
                                                    .ToList()
                                                    .GroupBy(n => n.LOC_CONVERGE);

            // The one order is wrapped in a list so that each rule group, turned into a query by
            // ToSearchQuery, can be run against it with Where and Any.
            var orderList = new List<SCM.WMS7.Model.Models.v_shipping_list>() { order };
            foreach (var item in orderFilterGrouping)
            {

                var conKey = item.Key;
                var rulelist = item.ToList();
                var ruleSearchQuery = rulelist.ToSearchQuery();
                // If the order does not satisfy a location's rules, that location is marked for
                // removal.
                if (!orderList.AsQueryable().Where(ruleSearchQuery).Any())
                {
                    removeLocConvergeIds.Add(conKey);
                    continue;
                }
            };

            if (removeLocConvergeIds.Count > 0)
            {
                list.RemoveAll(n => removeLocConvergeIds.Contains(n.LOC_CONVERGE));
            }
        }

        /// <summary>
        /// 从集货位列表筛选符合条件的集货位(指定集货位模式的客户+指定波次模板使用)
        /// </summary>
        /// <param name="locConvergeIds">集货位列表</param>
        /// <param name="waveId">波次Id</param>
        /// <returns>符合条件的集货位Id</returns>
        public List<string> FilterLocationConverge(List<string> locConvergeIds, string waveId)
        {
            if (locConvergeIds == null || !locConvergeIds.Any())
            {
                // A null or empty list is returned unchanged, without loading the wave.
                return locConvergeIds;
            }
            var wave = _crud.GetByID<wave>(waveId);
            var waveTemplate = _crud.GetByID<wave_template>(wave.WAVE_TEMPLATE_ID);
            List<string> filterLocConvergeIds = new List<string>();
            // The branch depends on whether this wave's template uses mode A, comparing against
            // the string form of EnumExtensions.Ordinal(AssignLocConvergeMode.A).
            if (waveTemplate.ASSIGN_LOC_CONVERGE_MODE != EnumExtensions.Ordinal(AssignLocConvergeMode.A).ToString())
            {
                var AssignLocConvergeMode_ = EnumExtensions.Ordinal(AssignLocConvergeMode.A).ToString();
                //查询所有占用当前集货位集合的未完成任务(波次未出库,且波次的指定集货位模式匹配)
                filterLocConvergeIds = _crud.GetQueryableByQuery<v_wave_pick_task_cg>(p => locConvergeIds.Contains(p.LOC_CONVERGE) && p.WAVE_ID != waveId
                && p.WAVE_STATUS_SC != "150" && p.ASSIGN_LOC_CONVERGE_MODE == AssignLocConvergeMode_)
                    .Select(s => s.LOC_CONVERGE).Distinct().ToList();
            }
            else
            {
                // In mode A, the customers and locations are taken from this wave's own pick
                // tasks.
                var tasks = _crud.GetByQuery<v_wave_pick_task_cg>(p => p.WAVE_ID == (waveId));
                var customerIds = tasks.Select(p => p.CUSTOMER_ID).Distinct().ToList();
                var currentlocConvergeIds = tasks.Select(p => p.LOC_CONVERGE).Distinct().ToList();
                // A location is excluded when another wave with status other than 150 uses it for
                // one of this wave's customers. The search covers this wave's own task locations,
                // not the incoming list. For example, if this wave's tasks use L1 for customer C1,
                // and another wave also uses L1 for C1, then L1 is removed from the candidates.
                filterLocConvergeIds = _crud.GetQueryableByQuery<v_wave_pick_task_cg>(p => currentlocConvergeIds.Contains(p.LOC_CONVERGE)
                                                                                                        && customerIds.Contains(p.CUSTOMER_ID)
                                                                                                        && p.WAVE_ID != waveId
                                                                                                        && p.WAVE_STATUS_SC != "150")
                                                                                                        .Select(s => s.LOC_CONVERGE).Distinct().ToList();
            }
            if (filterLocConvergeIds != null && filterLocConvergeIds.Any())
            {
                // The input list is changed in place, and that same list is returned.
                locConvergeIds.RemoveAll(p => filterLocConvergeIds.Contains(p));
            }
            return locConvergeIds;
        }
        #endregion
    }
}
