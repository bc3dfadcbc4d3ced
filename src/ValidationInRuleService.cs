/*
 * Manages inbound validation rules: a rule header, its detail lines, and three filter sets per
 * line (order, SKU and rdh), stored in five tables. Reads and the header save go through
 * _baseDataEx, which maps between entities and edit or query DTOs. SaveValidationInRuleDetail
 * upserts one line through _crud and rebuilds each filter set whose JSON parameter is non-empty,
 * then commits through _unitofWork. The two delete methods send table-level deletes through
 * CommonMethod, keyed by rule id or by rule id plus line id. Every write method clears the cache
 * of the entity types it touched.
 */
using Autofac;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.Framework.Infrastructure.Ioc;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionHandling.Exceptions.BaseExceptions;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.VersionAction;
using SCM.Contract.Common;
using SCM.WMS7.DataAccess;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    using SCM.WMS7.Model.Models;
    using System.Collections.Concurrent;
    using SCM.WMS7.DTO.Edit;
    using SCM.WMS7.DataAccess;
    using Microsoft.EntityFrameworkCore;
    using Quantum.FrameWorkCore.EFEx;
    /// <summary>
    /// The five entity types listed here are the same five tables that the methods below write to
    /// or delete from.
    /// </summary>
    [CacheClearInterceptor(typeof(validation_in_rule))]
    [CacheClearInterceptor(typeof(validation_in_rule_detail))]
    [CacheClearInterceptor(typeof(validation_in_rule_o_filter))]
    [CacheClearInterceptor(typeof(validation_in_rule_sku_filter))]
    [CacheClearInterceptor(typeof(validation_in_rule_rdh_filter))]
    [ServiceClass]
    internal class ValidationInRuleService : BaseService, IService.IValidationInRuleService
    {
        private BaseDataServiceEx _baseDataEx;
        private CrudRepositoryBase _crud;
        /// <summary>
        /// Shared by the raw deletes, the filter AddRange calls and Commit. Rows added to its
        /// DataContext are only persisted when Commit runs.
        /// </summary>
        private UnitOfWork<Model.Models.scmwmsContext> _unitofWork;
        /// <summary>
        /// Passed to CommonMethod.AutoFillModelData as the work context that supplies auto-filled
        /// values.
        /// </summary>
        private IWmsWorkContext _unity;

        public ValidationInRuleService(BaseDataServiceEx baseDataEx, CrudRepositoryBase crud, UnitOfWork<Model.Models.scmwmsContext> unitOfWork, IWmsWorkContext unity)
        {
            _baseDataEx = baseDataEx;
            _crud = crud;
            _unitofWork = unitOfWork;
            _unity = unity;
        }
        /// <summary>
        /// Fills the entity twice: first through CommonMethod with the work context and fixed
        /// flags, then through the base service. Every entity this class inserts or updates passes
        /// through here after its DTO fields have been mapped.
        /// </summary>
        public void AutoFillModelData<T>(T oraModel)
        {
            CommonMethod.AutoFillModelData(oraModel, _unity, false, true, null);
            base.AutoFillModelData(oraModel);
        }
        /// <summary>
        /// Each object[] contributes only its first element as a rule id. For example,
        /// [["R1"],["R2"]] becomes ["R1","R2"]. A null first element or an empty array throws
        /// before any delete runs.
        /// </summary>
        public bool DeleteValidationInRuleById(List<object[]> ValidationInRuleIDs)
        {
            List<string> lists = ValidationInRuleIDs.Select(n => n[0].ToString()).ToList();
            // Every one of the five tables is matched on this same rule id column.
            string testKey = "VALIDATION_IN_RULE_ID";
            CommonMethod.ExecuteDeleteSqlCommandInId(_unitofWork, "VALIDATION_IN_RULE_DETAIL", testKey, lists);
            CommonMethod.ExecuteDeleteSqlCommandInId(_unitofWork, "VALIDATION_IN_RULE_O_FILTER", testKey, lists);
            CommonMethod.ExecuteDeleteSqlCommandInId(_unitofWork, "VALIDATION_IN_RULE_RDH_FILTER", testKey, lists);
            CommonMethod.ExecuteDeleteSqlCommandInId(_unitofWork, "VALIDATION_IN_RULE_SKU_FILTER", testKey, lists);
            // The header table is deleted last, after the four child tables that reference the
            // same ids.
            CommonMethod.ExecuteDeleteSqlCommandInId(_unitofWork, "VALIDATION_IN_RULE", testKey, lists);

            //  删除所有缓存
            CacheMethod.ClearCache<validation_in_rule>(true);

            // Returns true whenever the method reaches its end, so failures reach the caller only
            // as exceptions.
            return true;
        }
        /// <summary>
        /// 通过ID获取验证规则的编辑模型
        /// </summary>
        /// <param name="ValidationInRuleId"></param>
        /// <returns></returns>
        public ValidationInRuleEditDTO GetValidationInRuleEditDTOById(string ValidationInRuleId)
        {
            // Looks up the single-key header entity and returns it mapped to its edit DTO.
            return _baseDataEx.GetEditModel<Model.Models.validation_in_rule, ValidationInRuleEditDTO>(ValidationInRuleId);
        }
        /// <summary>
        /// 通过ID获取验证规则行的编辑模型
        /// </summary>
        /// <param name="keyValue"></param>
        /// <returns></returns>
        public ValidationInRuleDetailEditDTO GetValidationInRuleDetailEditDTOById(params object[] keyValue)
        {
            // Detail rows have a composite key. SaveValidationInRuleDetail looks the same row up
            // by rule id first, then line id.
            return _baseDataEx.GetEditModel<Model.Models.validation_in_rule_detail, ValidationInRuleDetailEditDTO>(keyValue);
        }

        /// <summary>
        /// 通过条件查询集合
        /// </summary>
        /// <returns></returns>
        public List<ValidationInRuleDetailEditDTO> GetValidationInRuleDetailEditDTOByParam(SearchParameters seachParameters)
        {
            // Each query method in this class has the same shape: it passes the search parameters
            // to GetQueryModeList together with an entity type and the DTO type to project into.
            // Only those two types differ.
            List<ValidationInRuleDetailEditDTO> multilevelPickingPendingEditDTO = this._baseDataEx.GetQueryModeList<Model.Models.validation_in_rule_detail, ValidationInRuleDetailEditDTO>(seachParameters);

            return multilevelPickingPendingEditDTO;
        }
        /// <summary>
        /// 加载验证规则头
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<ValidationInRuleQueryDTO> GetValidationInRuleQueryDTOByParam(SearchParameters seachParameters)
        {
            List<ValidationInRuleQueryDTO> multilevelPickingPendingEditDTO = this._baseDataEx.GetQueryModeList<Model.Models.validation_in_rule, ValidationInRuleQueryDTO>(seachParameters);

            return multilevelPickingPendingEditDTO;
        }
        /// <summary>
        /// 加载验证规则行
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<ValidationInRuleDetailQueryDTO> GetValidationInRuleDetailQueryDTOByParam(SearchParameters seachParameters)
        {
            List<ValidationInRuleDetailQueryDTO> multilevelPickingPendingEditDTO = this._baseDataEx.GetQueryModeList<Model.Models.validation_in_rule_detail, ValidationInRuleDetailQueryDTO>(seachParameters);

            return multilevelPickingPendingEditDTO;
        }

        /// <summary>
        /// 加载订单筛选集
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<ValidationInRuleOrderFilterQueryDTO> GetValidationInRuleOrderFilterQueryByParam(SearchParameters seachParameters)
        {
            List<ValidationInRuleOrderFilterQueryDTO> multilevelPickingPendingEditDTO = this._baseDataEx.GetQueryModeList<Model.Models.validation_in_rule_o_filter, ValidationInRuleOrderFilterQueryDTO>(seachParameters);

            return multilevelPickingPendingEditDTO;
        }

        /// <summary>
        /// 加载SKU筛选集
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<ValidationInRuleSkuFilterQueryDTO> GetValidationInRuleSkuFilterQueryByParam(SearchParameters seachParameters)
        {
            List<ValidationInRuleSkuFilterQueryDTO> multilevelPickingPendingEditDTO = this._baseDataEx.GetQueryModeList<Model.Models.validation_in_rule_sku_filter, ValidationInRuleSkuFilterQueryDTO>(seachParameters);

            return multilevelPickingPendingEditDTO;
        }

        /// <summary>
        /// 加载满足条件集
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<ValidationInRulerdhFilterQueryDTO> GetValidationInRulerdhFilterQueryByParam(SearchParameters seachParameters)
        {
            // Reads the rdh filter table, which is the third filter set kept per detail line.
            List<ValidationInRulerdhFilterQueryDTO> multilevelPickingPendingEditDTO = this._baseDataEx.GetQueryModeList<Model.Models.validation_in_rule_rdh_filter, ValidationInRulerdhFilterQueryDTO>(seachParameters);

            return multilevelPickingPendingEditDTO;
        }

        /// <summary>
        /// 保存验证规则头
        /// </summary>
        /// <param name="ValidationInRuleDto"></param>
        /// <returns></returns>
        public bool SaveValidationInRule(ValidationInRuleEditDTO ValidationInRuleDto)
        {
            // The DTO's own VALIDATION_IN_RULE_ID is passed as the key. SaveModel decides whether
            // this becomes an insert or an update. The method always returns true.
            _baseDataEx.SaveModel<validation_in_rule, ValidationInRuleEditDTO>(ValidationInRuleDto, ValidationInRuleDto.VALIDATION_IN_RULE_ID);

            return true;
        }

        /// <summary>
        /// 保存验证规则行及其过滤集
        /// </summary>
        /// <param name="DetailDto"></param>
        /// <returns></returns>
        public bool SaveValidationInRuleDetail(ValidationInRuleDetailEditDTO DetailDto)
        {
            // All three filter JSON strings are read before any writes. A null or empty string
            // leaves that filter set untouched. "[]" deletes the existing rows for the line and
            // adds none.
            string rdhParam = DetailDto.RdhFilter;
            string orderParam = DetailDto.OrderFilter;
            string skuParam = DetailDto.SkuFilter;
            CacheManager.GetCache();
            // May be null. In that case every filter row gets an empty WH_ID.
            var warehouse = Contract.Common.CommonHelper.GetWarehouseFromSession();
            _unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;

            // Upsert keyed on (VALIDATION_IN_RULE_ID, LINE_ID). An existing row is updated in
            // place and a missing one is inserted.
            var model = _crud.GetByID<validation_in_rule_detail>(DetailDto.VALIDATION_IN_RULE_ID, DetailDto.LINE_ID);
            if (model != null)
            {
                //汇集来自web端传来的其余字段
                Mapper.Map(DetailDto, model);
                // Auto-fill runs after mapping, so any field it sets replaces the value that came
                // from the DTO.
                this.AutoFillModelData(model);
                _crud.Update(model);
            }
            else
            {
                model = new validation_in_rule_detail();
                //汇集来自web端传来的其余字段
                Mapper.Map(DetailDto, model);
                this.AutoFillModelData(model);
                // A new GUID in "N" format (32 hex digits, no hyphens) is set only on the insert
                // path.
                model.GUID = Guid.NewGuid().ToString("N");
                _crud.Insert(model);
            }
            UserContext.GetLoginUser();
            if (!string.IsNullOrEmpty(orderParam))
            {
                // Existing order filter rows for this rule line are removed first, so the posted
                // list replaces the set instead of adding to it.
                _crud.Delete<validation_in_rule_o_filter>(n => n.VALIDATION_IN_RULE_ID == DetailDto.VALIDATION_IN_RULE_ID && n.LINE_ID == DetailDto.LINE_ID);
                // Expects a JSON array of ConstraintSetValue. A literal "null" deserializes to
                // null, which skips the add after the delete has already run.
                List<ConstraintSetValue> orderValueList = JsonConvert.DeserializeObject<List<ConstraintSetValue>>(orderParam);
                if (orderValueList != null && orderValueList.Count > 0)
                {
                    List<validation_in_rule_o_filter> aa = new List<validation_in_rule_o_filter>();
                    // SEQ_NO follows list order starting at 1. For example, three posted
                    // conditions get 1, 2 and 3.
                    decimal i = 1;
                    foreach (var item in orderValueList)
                    {
                        var orderModel = new validation_in_rule_o_filter();
                        orderModel.WH_ID = warehouse != null ? warehouse.WH_GID : string.Empty;
                        orderModel.GUID = Guid.NewGuid().ToString("N");
                        orderModel.VALIDATION_IN_RULE_ID = DetailDto.VALIDATION_IN_RULE_ID;
                        orderModel.LINE_ID = DetailDto.LINE_ID;
                        orderModel.SEQ_NO = i++;
                        // Operator, table, field, group, logic and value are copied as-is from the
                        // posted condition.
                        orderModel.OPERATOR = item.op;
                        orderModel.FILTER_TABLE = item.tableValueSC;
                        orderModel.FILTER_FIELD = item.filedValue;
                        orderModel.GROUP = item.group;
                        orderModel.LOGIC = item.logic;
                        orderModel.FILTER_VALUE = item.val;

                        this.AutoFillModelData(orderModel);
                        // Each row is auto-filled and then passed through ConvertNULL before it is
                        // collected.
                        CommonMethod.ConvertNULL(orderModel, true);
                        aa.Add(orderModel);
                    }
                    // The batch is only staged on the data context. It is written by the Commit at
                    // the end of this method.
                    _unitofWork.DataContext.validation_in_rule_order_filter.AddRange(aa);
                }
            }

            // Same replace pattern as the order filters, applied to the SKU filter table.
            if (!string.IsNullOrEmpty(skuParam))
            {
                _crud.Delete<validation_in_rule_sku_filter>(n => n.VALIDATION_IN_RULE_ID == DetailDto.VALIDATION_IN_RULE_ID && n.LINE_ID == DetailDto.LINE_ID);
                List<ConstraintSetValue> skuValueList = JsonConvert.DeserializeObject<List<ConstraintSetValue>>(skuParam);
                if (skuValueList != null && skuValueList.Count > 0)
                {
                    List<validation_in_rule_sku_filter> aa = new List<validation_in_rule_sku_filter>();
                    decimal i = 1;
                    foreach (var item in skuValueList)
                    {
                        var skuModel = new validation_in_rule_sku_filter();
                        // WH_ID, GUID, key columns and SEQ_NO are set the same way as for order
                        // filter rows.
                        skuModel.WH_ID = warehouse != null ? warehouse.WH_GID : string.Empty;
                        skuModel.GUID = Guid.NewGuid().ToString("N");
                        skuModel.VALIDATION_IN_RULE_ID = DetailDto.VALIDATION_IN_RULE_ID;
                        skuModel.LINE_ID = DetailDto.LINE_ID;
                        skuModel.SEQ_NO = i++;
                        skuModel.OPERATOR = item.op;
                        skuModel.FILTER_TABLE = item.tableValueSC;
                        skuModel.FILTER_FIELD = item.filedValue;
                        skuModel.GROUP = item.group;
                        skuModel.LOGIC = item.logic;
                        skuModel.FILTER_VALUE = item.val;
                        this.AutoFillModelData(skuModel);
                        CommonMethod.ConvertNULL(skuModel, true);
                        aa.Add(skuModel);
                    }
                    // Staged on the data context until the Commit below.
                    _unitofWork.DataContext.validation_in_rule_sku_filter.AddRange(aa);
                }
            }
            // Same replace pattern again, applied to the rdh filter table.
            if (!string.IsNullOrEmpty(rdhParam))
            {
                _crud.Delete<validation_in_rule_rdh_filter>(n => n.VALIDATION_IN_RULE_ID == DetailDto.VALIDATION_IN_RULE_ID && n.LINE_ID == DetailDto.LINE_ID);
                List<ConstraintSetValue> rdhValueList = JsonConvert.DeserializeObject<List<ConstraintSetValue>>(rdhParam);
                if (rdhValueList != null && rdhValueList.Count > 0)
                {
                    List<validation_in_rule_rdh_filter> aa = new List<validation_in_rule_rdh_filter>();
                    decimal i = 1;
                    foreach (var item in rdhValueList)
                    {
                        var rdhModel = new validation_in_rule_rdh_filter();
                        rdhModel.WH_ID = warehouse != null ? warehouse.WH_GID : string.Empty;
                        rdhModel.GUID = Guid.NewGuid().ToString("N");
                        rdhModel.VALIDATION_IN_RULE_ID = DetailDto.VALIDATION_IN_RULE_ID;
                        rdhModel.LINE_ID = DetailDto.LINE_ID;
                        // Numbering restarts at 1 for each filter set, so SEQ_NO is unique only
                        // within one set for one line.
                        rdhModel.SEQ_NO = i++;
                        rdhModel.OPERATOR = item.op;
                        rdhModel.FILTER_TABLE = item.tableValueSC;
                        rdhModel.FILTER_FIELD = item.filedValue;
                        rdhModel.GROUP = item.group;
                        rdhModel.LOGIC = item.logic;
                        rdhModel.FILTER_VALUE = item.val;
                        this.AutoFillModelData(rdhModel);
                        CommonMethod.ConvertNULL(rdhModel, true);
                        aa.Add(rdhModel);
                    }
                    // Staged alongside the order and SKU rows, so all three sets go to the
                    // database in the same Commit.
                    _unitofWork.DataContext.validation_in_rule_rdh_filter.AddRange(aa);
                }
            }
            // One commit covers the rows staged on the data context, including all three filter
            // sets.
            _unitofWork.Commit();

            //  删除所有缓存
            CacheMethod.ClearCache < validation_in_rule_detail> ();
            CacheMethod.ClearCache<validation_in_rule_o_filter>();
            CacheMethod.ClearCache<validation_in_rule_sku_filter>();
            CacheMethod.ClearCache<validation_in_rule_rdh_filter>();


            return true;

        }

        /// <summary>
        /// 批量删除验证规则行及其过滤集合
        /// </summary>
        /// <param name="validationList"></param>
        /// <returns></returns>
        public bool DeleteValidationInRuleDetail(List<ValidationInRuleDetailQueryDTO> validationList)
        {
            foreach (var item in validationList)
            {
                // Within each item the tables are deleted in this order: SKU filters, order
                // filters, the detail row, then rdh filters.
                CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "VALIDATION_IN_RULE_SKU_FILTER", new List<string> { "VALIDATION_IN_RULE_ID","LINE_ID" }, new List<string> { item.VALIDATION_IN_RULE_ID,item.LINE_ID.ToString() });
                CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "VALIDATION_IN_RULE_O_FILTER", new List<string> { "VALIDATION_IN_RULE_ID", "LINE_ID" }, new List<string> { item.VALIDATION_IN_RULE_ID, item.LINE_ID.ToString() });
                CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "VALIDATION_IN_RULE_DETAIL",new List<string> { "VALIDATION_IN_RULE_ID","LINE_ID"},new List<string> {item.VALIDATION_IN_RULE_ID,item.LINE_ID.ToString() });
                CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "VALIDATION_IN_RULE_RDH_FILTER", new List<string> { "VALIDATION_IN_RULE_ID", "LINE_ID" }, new List<string> { item.VALIDATION_IN_RULE_ID, item.LINE_ID.ToString() });
            }
            // Runs once after the loop. An empty list still commits, clears the caches and returns
            // true.
            _unitofWork.Commit();

            //  删除所有缓存
            CacheMethod.ClearCache<validation_in_rule_detail>();
            // The same four entity caches that SaveValidationInRuleDetail clears are cleared here.
            // The header cache is left alone.
            CacheMethod.ClearCache<validation_in_rule_o_filter>();
            CacheMethod.ClearCache<validation_in_rule_sku_filter>();
            CacheMethod.ClearCache<validation_in_rule_rdh_filter>();

            return true;
        }
    }
}
