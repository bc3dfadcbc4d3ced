/*
 * Reads, saves and deletes allocation rules, their detail lines, and the order and item filters
 * attached to each line. Reads map entities to DTOs through _baseDataEx or return raw pages from
 * _crud. Writes are staged through _crud or the shared data context and saved by one
 * _unitofWork.Commit per call. Each write then clears the cache for the entity types it touched.
 * SaveAllocateRuleDetail runs its three checks before any database work, upserts the line, and
 * then replaces that line's filters from JSON. Deletes remove filter rows before the detail and
 * rule rows that own them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AutoMapper;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using System.Linq.Expressions;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Other;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore;
using Quantum.Framework;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 分配规则服务
    /// </summary>
    public class AllocateRuleService : BaseService, IAllocateRuleService
    {
        //BaseService里面是不支持DTO
        //这里还是要封装BaseService里面的（增删改查）方法！返回DTO
        #region IOC获取不到很多对象的引用
        private BaseDataServiceEx _baseDataEx;
        /// <summary>
        /// Stages inserts, updates and deletes; nothing is saved until _unitofWork.Commit runs.
        /// </summary>
        private CrudRepositoryBase _crud;
        private UnitOfWork<scmwmsContext> _unitofWork;
        /// <summary>
        /// Passed to the AutoFillModelData extension whenever WMS default fields are filled.
        /// </summary>
        private IWmsWorkContext _unity;
        public AllocateRuleService(BaseDataServiceEx baseDataEx,
            CrudRepositoryBase crud,
            UnitOfWork<scmwmsContext> unitofWork,
            IWmsWorkContext unity)
        {
            _baseDataEx = baseDataEx;
            _crud = crud;
            _unitofWork = unitofWork;
            _unity = unity;
        }
        #endregion

        #region 重构只能再次封装，不能修改基类原来的方法
        /// <summary>
        /// 自动填充默认WMS模型属性值
        /// </summary>
        public new void AutoFillModelData<T>(T oraModel)
        {
            // Fills WMS default fields with flags false and true, then runs the base fill. Because
            // this method is declared with new, the filter rows built in SaveAllocateRuleDetail
            // get both fills when called through this class.
            oraModel.AutoFillModelData(_unity, false, true);
            base.AutoFillModelData(oraModel);
        }
        #endregion

        #region 

        #region 执行删除分配规则
        /// <summary>
        /// 执行删除分配规则
        /// </summary>
        /// <param name="keyValues"></param>
        /// <returns></returns>
        public bool DeleteAllocateRuleById(List<object[]> keyValues)
        {
            // Takes the first element of each key array as the rule id, so every array needs at
            // least one non-null element. For example, [["R1"],["R2"]] gives ids R1 and R2.
            List<string> ids = new List<string>();
            for (int i = 0; i < keyValues.Count; i++)
            {
                ids.Add(keyValues[i][0].ToString());
            }

            // Filters and details are removed before the rule that owns them, and all four deletes
            // are saved by the one Commit. An empty id list matches no rows.
            _crud.Delete<allocate_rule_order_filter>(d => ids.Contains(d.ALLOCATE_RULE_ID));
            _crud.Delete<allocate_rule_sku_filter>(d => ids.Contains(d.ALLOCATE_RULE_ID));
            _crud.Delete<allocate_rule_detail>(d => ids.Contains(d.ALLOCATE_RULE_ID));
            _crud.Delete<allocate_rule>(d => ids.Contains(d.ALLOCATE_RULE_ID));
            _unitofWork.Commit();

            // Cleared after Commit so that later cached reads go back to the database.
            CacheMethod.ClearCache<allocate_rule>();
            CacheMethod.ClearCache<allocate_rule_detail>();
            // Always returns true; failures surface as exceptions from the deletes or the Commit.
            return true;
        }
        #endregion

        #region GetAllocateRuleEditDTOById

        public AllocateRuleEditDTO GetAllocateRuleEditDTOById(string AllocateRuleId)
        {
            // Looks up the rule by its single key and maps it to the edit DTO.
            return _baseDataEx.GetEditModel<allocate_rule, AllocateRuleEditDTO>(AllocateRuleId);
        }
        #endregion

        #region GetDetailEditDTOById

        public AllocateRuleDetailEditDTO GetAllocateRuleDetailEditDTOById(AllocateRuleDetailQueryDTO query)
        {
            // Detail lines use the composite key of rule id plus line id.
            return _baseDataEx.GetEditModel<allocate_rule_detail, AllocateRuleDetailEditDTO>(query.ALLOCATE_RULE_ID, query.LINE_ID);
        }
        #endregion

        #region  期间符合单
        /// <summary>
        /// 获取订单过滤
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<AllocateRuleOrderFilterQueryDTO> GetAllocateRuleOrderFilterQueryDTOParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<allocate_rule_order_filter, AllocateRuleOrderFilterQueryDTO>(seachParameters);
        }

        /// <summary>
        /// Builds a search with the fixed value 50000 and a single ALLOCATE_RULE_ID condition, then
        /// reuses the order-filter query above.
        /// </summary>
        public List<AllocateRuleOrderFilterQueryDTO> GetAllocateRuleOrderFilters(string allocateRuleId)
        {
            var conditions = new ConditionItem[] { new ConditionItem { Field = "ALLOCATE_RULE_ID", Value = allocateRuleId } };
            return GetAllocateRuleOrderFilterQueryDTOParam(CommonMethod.BuildSearchParameters(50000, conditions));
        }
        #endregion

        #region  期间符合商品
        /// <summary>
        /// 获取商品过滤
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<AllocateRuleSkuFilterQueryDTO> GetAllocateRuleSkuFilterQueryDTOParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<allocate_rule_sku_filter, AllocateRuleSkuFilterQueryDTO>(seachParameters);
        }
        #endregion

        #region 查询分配策略

        /// <summary>
        /// 查询分配策略
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<allocate_strategy> SearchAllocateStrategy(SearchParameters seachParameters)
        {
            // Returns entities rather than DTOs; compare SearchAllocateStrateg, which passes two
            // extra arguments to GetByPage.
            return _crud.GetByPage<allocate_strategy>(seachParameters).ToList();
        }
        #endregion

        #region 分配规则

        /// <summary>
        /// 分配规则
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<AllocateRuleQueryDTO> GetAllocateRuleQueryDTOByParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<allocate_rule, AllocateRuleQueryDTO>(seachParameters);
        }
        #endregion

        #region 分配规则详情

        /// <summary>
        /// 分配规则
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<AllocateRuleDetailQueryDTO> GetAllocateRuleDetailQueryDTOParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<allocate_rule_detail, AllocateRuleDetailQueryDTO>(seachParameters);
        }
        #endregion

        #region SaveAllocateRule
        /// <summary>
        /// 保存分配规则
        /// </summary>
        /// <param name="AllocateRuleDto"></param>
        /// <returns></returns>
        public bool SaveAllocateRule(AllocateRuleEditDTO AllocateRuleDto)
        {
            // SaveModel is keyed by ALLOCATE_RULE_ID. The method returns true unless SaveModel
            // throws.
            _baseDataEx.SaveModel<allocate_rule, AllocateRuleEditDTO>(AllocateRuleDto, AllocateRuleDto.ALLOCATE_RULE_ID);
            return true;
        }
        #endregion

        #region SaveAllocateRuleDetail
        /// <summary>
        /// 保存规则详细信息
        /// </summary>
        /// <param name="DetailDto"></param>
        /// <returns></returns>
        public bool SaveAllocateRuleDetail(AllocateRuleDetailEditDTO DetailDto)
        {
            // All three checks throw BusinessException before anything is staged, so a rejected
            // detail leaves the database and caches untouched.
            CheckWholePackSetting(DetailDto);
            CheckWholeLpnAllocateRatio(DetailDto);
            CheckSkuCountSetting(DetailDto);
            // Both filters arrive as JSON text holding lists of ConstraintSetValue.
            string orderFilter = DetailDto.OrderFilter;
            string skuFilter = DetailDto.SkuFilter;

            var cache = CacheManager.GetCache();
            // When no warehouse is in the session, the filter rows get an empty WH_ID.
            DTO_WMS_WAREHOUSE_INFO currentWh = Contract.Common.CommonHelper.GetWarehouseFromSession();
            // Automatic change detection is switched off on the shared context before the updates
            // and inserts below are staged.
            _unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            #region 页签明细
            // Upsert: an existing row found by rule id and line id is overwritten from the DTO;
            // otherwise a new row is mapped and inserted. Both paths fill defaults with flags true
            // and false, which differ from the flags used for the filter rows.
            var oraModel = _crud.GetByID<allocate_rule_detail>(DetailDto.ALLOCATE_RULE_ID, DetailDto.LINE_ID);
            if (oraModel != null)
            {
                WmsAutoMapper.Mapper.Map(DetailDto, oraModel);
                oraModel.AutoFillModelData(_unity, true, false);
                _crud.Update(oraModel);
            }
            else
            {
                oraModel = new allocate_rule_detail() as allocate_rule_detail;
                WmsAutoMapper.Mapper.Map(DetailDto, oraModel);
                oraModel.AutoFillModelData(_unity, true, false);
                _crud.Insert(oraModel);
            }
            #endregion


            #region 分配规则 ,单据条件，商品条件
            var workUser = UserContext.GetLoginUser();
            // A null or empty string leaves the line's order filters unchanged. Any other string
            // replaces them. For example, "[]" deletes every existing filter and inserts none.
            if (!string.IsNullOrEmpty(orderFilter))
            {
                _crud.Delete<allocate_rule_order_filter>(d => d.ALLOCATE_RULE_ID == DetailDto.ALLOCATE_RULE_ID && d.LINE_ID == DetailDto.LINE_ID);
                var obj = JsonConvert.DeserializeObject<List<ConstraintSetValue>>(orderFilter);
                if (obj != null && obj.Count > 0)
                {
                    var orderFilters = new List<allocate_rule_order_filter>();
                    // SEQ_NO follows the JSON order starting at 1, so three items get 1, 2 and 3.
                    var num = 1;
                    foreach (var item in obj)
                    {
                        var oraOrderFilter = new allocate_rule_order_filter();
                        oraOrderFilter.WH_ID = currentWh != null ? currentWh.WH_GID : string.Empty;
                        // Format "N" gives 32 hex digits without hyphens, one new value per filter
                        // row.
                        oraOrderFilter.GUID = Guid.NewGuid().ToString("N").ToString();
                        oraOrderFilter.ALLOCATE_RULE_ID = DetailDto.ALLOCATE_RULE_ID;
                        oraOrderFilter.LINE_ID = DetailDto.LINE_ID;
                        oraOrderFilter.SEQ_NO = num;
                        oraOrderFilter.OPERATOR = item.op;
                        oraOrderFilter.FILTER_TABLE = item.tableValueSC;
                        oraOrderFilter.FILTER_FIELD = item.filedValue;
                        oraOrderFilter.GROUP = item.group;
                        oraOrderFilter.LOGIC = item.logic;
                        oraOrderFilter.FILTER_VALUE = item.val;
                        AutoFillModelData(oraOrderFilter);
                        orderFilters.Add(oraOrderFilter);
                        num += 1;
                    }
                    // New rows are added straight to the context set, and the same Commit as the
                    // delete above saves them.
                    _unitofWork.DataContext.allocate_rule_order_filter.AddRange(orderFilters);
                }
            }
            // Follows the same replace rule as the order filters: empty input leaves rows alone,
            // and non-empty JSON deletes them and rebuilds them.
            if (!string.IsNullOrEmpty(skuFilter))
            {
                _crud.Delete<allocate_rule_sku_filter>(d => d.ALLOCATE_RULE_ID == DetailDto.ALLOCATE_RULE_ID && d.LINE_ID == DetailDto.LINE_ID);
                var obj = JsonConvert.DeserializeObject<List<ConstraintSetValue>>(skuFilter);
                if (obj != null && obj.Count > 0)
                {
                    var skuFilters = new List<allocate_rule_sku_filter>();
                    var num = 1;
                    foreach (var item in obj)
                    {
                        var oraSkuFilter = new allocate_rule_sku_filter();
                        oraSkuFilter.WH_ID = currentWh != null ? currentWh.WH_GID : string.Empty;
                        oraSkuFilter.GUID = Guid.NewGuid().ToString("N").ToString();
                        oraSkuFilter.ALLOCATE_RULE_ID = DetailDto.ALLOCATE_RULE_ID;
                        oraSkuFilter.LINE_ID = DetailDto.LINE_ID;
                        oraSkuFilter.SEQ_NO = num;
                        oraSkuFilter.OPERATOR = item.op;
                        oraSkuFilter.FILTER_TABLE = item.tableValueSC;
                        oraSkuFilter.FILTER_FIELD = item.filedValue;
                        oraSkuFilter.GROUP = item.group;
                        oraSkuFilter.LOGIC = item.logic;
                        oraSkuFilter.FILTER_VALUE = item.val;
                        AutoFillModelData(oraSkuFilter);
                        skuFilters.Add(oraSkuFilter);
                        num += 1;
                    }
                    _unitofWork.DataContext.allocate_rule_sku_filter.AddRange(skuFilters);
                }
            }
            #endregion
            // A single Commit saves the detail upsert and both filter replacements together.
            _unitofWork.Commit();

            // The caches for all three touched tables are cleared only after a successful Commit.
            CacheMethod.ClearCache<allocate_rule_detail>();
            CacheMethod.ClearCache<allocate_rule_order_filter>();
            CacheMethod.ClearCache<allocate_rule_sku_filter>();
            return true;
        }

        /// <summary>
        /// 删除规则明细
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        public bool DeleteAllocateRuleDetail(List<AllocateRuleDetailQueryDTO> query)
        {
            // Each line goes together with its order and item filters; one Commit saves them.
            foreach (var item in query)
            {
                // Each loop pass captures its own item, so every delete matches exactly one rule
                // id and line id pair. An empty list leaves nothing staged for the Commit.
                _crud.Delete<allocate_rule_order_filter>(d => d.ALLOCATE_RULE_ID == item.ALLOCATE_RULE_ID && d.LINE_ID == item.LINE_ID);
                _crud.Delete<allocate_rule_sku_filter>(d => d.ALLOCATE_RULE_ID == item.ALLOCATE_RULE_ID && d.LINE_ID == item.LINE_ID);
                _crud.Delete<allocate_rule_detail>(d => d.ALLOCATE_RULE_ID == item.ALLOCATE_RULE_ID && d.LINE_ID == item.LINE_ID);
            }
            _unitofWork.Commit();

            CacheMethod.ClearCache<allocate_rule_detail>();
            CacheMethod.ClearCache<allocate_rule_order_filter>();
            CacheMethod.ClearCache<allocate_rule_sku_filter>();
            return true;
        }

        /// <summary>
        /// 检查整包明细，四个条件必须显式设置
        /// （1）IS_WHOLE_PACKAGE
        /// 若为Y，则SURPLUS_ALLOCATE_SETTING不可以选择IS_ALLOCATE_WHOLE_PACK
        /// </summary>
        /// <param name="ruleDetail"></param>
        private void CheckWholePackSetting(AllocateRuleDetailEditDTO ruleDetail)
        {
            // The comparison is exact and case-sensitive, so "y" does not trigger the check.
            if (ruleDetail.IS_WHOLE_PACKAGE == "Y")
            {
                // The setting is stored as the enum ordinal in decimal text, so the DTO value is
                // compared against that ordinal's string form.
                if (ruleDetail.SURPLUS_ALLOCATE_SETTING == SurplusAllocateSetting.IS_ALLOCATE_WHOLE_PACK.Ordinal().ToString())
                {
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(C.R("不能同时选择{0}和{1}"), C.R("IS_WHOLE_PACKAGE"), C.R("IS_ALLOCATE_WHOLE_PACK")));
                }
            }
        }

        /// <summary>
        /// 检查整箱比例
        /// </summary>
        /// <param name="ruleDetail"></param>
        private void CheckWholeLpnAllocateRatio(AllocateRuleDetailEditDTO ruleDetail)
        {
            // A null ratio skips the check.
            if (ruleDetail.WHOLE_LPN_ALLOCATE_RATIO.HasValue)
            {
                // Bounds are inclusive: 0 and 100 pass, while -1 and 100.5 throw.
                if (ruleDetail.WHOLE_LPN_ALLOCATE_RATIO.Value < 0M || ruleDetail.WHOLE_LPN_ALLOCATE_RATIO.Value > 100M)
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(C.R("{0}必须设置为0-100"), C.R("WHOLE_LPN_ALLOCATE_RATIO")));
            }
        }

        /// <summary>
        /// 检查订单商品数量条件
        /// </summary>
        /// <param name="ruleDetail"></param>
        private void CheckSkuCountSetting(AllocateRuleDetailEditDTO ruleDetail)
        {
            // A null or empty operator skips the check.
            if (!string.IsNullOrEmpty(ruleDetail.ALLOCATE_SKU_COUNT_OPERATOR))
            {
                // Only the exact strings "<=", "=" and ">=" are accepted, so "<" or "< =" throws.
                if (ruleDetail.ALLOCATE_SKU_COUNT_OPERATOR.IsNotIn("<=", "=", ">="))
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(C.R("{0}只能设置为[<=,=,>=]其中之一"), C.R("ALLOCATE_SKU_COUNT_OPERATOR")));
            }
        }
        #endregion
        #endregion

        #region 独有且常规业务写在这里

        public List<allocate_strategy> SearchAllocateStrateg(SearchParameters search)
        {
            // Passes an empty string and true to GetByPage in addition to the search, unlike
            // SearchAllocateStrategy above.
            return _crud.GetByPage<allocate_strategy>(search, "", true).ToList();
        }

        /// <summary>
        /// 查询分配规则
        /// </summary>
        /// <param name="searchParameters">查询参数对象</param>
        /// <returns>查询的结果</returns>
        public List<allocate_rule> Search(SearchParameters searchParameters)
        {
            // Returns allocate_rule entities without mapping them to DTOs.
            return _crud.GetByPage<allocate_rule>(searchParameters).ToList();
        }

        /// <summary>
        /// 查询分配规则的行
        /// </summary>
        /// <param name="searchParameters">查询参数对象</param>
        /// <returns>查询的结果</returns>
        public List<allocate_rule_detail> SearchDetail(SearchParameters searchParameters)
        {
            // Returns detail entities directly; GetAllocateRuleDetailQueryDTOParam gives the DTO
            // form of the same table.
            return _crud.GetByPage<allocate_rule_detail>(searchParameters).ToList();
        }
        #endregion
    }
}
