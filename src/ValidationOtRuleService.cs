/*
 * Reads, saves and deletes validation OT rules, their detail lines, and the order and SKU filter
 * rows attached to each detail line by rule id plus line id. Queries and single-record loads go
 * straight to BaseDataServiceEx. Writes go through CrudRepositoryBase and one shared UnitOfWork,
 * and the delete methods and the detail save each end with a single commit. Saving a detail line
 * replaces its filter rows from JSON arrays. Detail-level writes then clear the cached detail and
 * filter tables.
 */
using AutoMapper;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.Framework;
using Quantum.Applications;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Data.Common;
using System.ServiceModel;
using Newtonsoft.Json.Linq;

namespace SCM.WMS7.Service
{
    public class ValidationOtRuleService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IValidationOtRuleService
    {
        private BaseDataServiceEx _baseDataEx;
        private Quantum.FrameWorkCore.EFEx.CrudRepositoryBase _crud;
        private Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext> _unitofWork;
        private Quantum.Framework.IWmsWorkContext _unity;

        public ValidationOtRuleService(BaseDataServiceEx baseDataEx
            , CrudRepositoryBase crud
            , UnitOfWork<scmwmsContext> unitofWork
            , Quantum.Framework.IWmsWorkContext unity)
        {
            _baseDataEx = baseDataEx;
            _crud = crud;
            _unitofWork = unitofWork;
            _unity = unity;
        }

        /// <summary>
        /// Fills the entity twice: first through CommonMethod with the work context, then through
        /// the base service. Every detail and filter row saved below passes through here after its
        /// other fields are set, so values filled here win over mapped ones.
        /// </summary>
        public void AutoFillModelData<T>(T oraModel)
        {
            CommonMethod.AutoFillModelData<T>(oraModel, _unity);
            base.AutoFillModelData(oraModel);
        }

        #region 删除

        /// <summary>
        /// Each item removes its SKU filter and order filter rows before the detail row itself, so
        /// no filter row is left for a missing line. All deletes share the one commit after the
        /// loop. An empty list still commits and clears the caches.
        /// </summary>
        public bool DeleteValidationOtRuleDetail(List<ValidationOtRuleDetailQueryDTO> list)
        {
            foreach (var item in list)
            {
                CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "VALIDATION_OT_RULE_SKU_FILTER", new List<string> { "VALIDATION_OT_RULE_ID", "LINE_ID" }, new List<string> { item.VALIDATION_OT_RULE_ID, item.LINE_ID.ToString() });
                CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "VALIDATION_OT_RULE_O_FILTER", new List<string> { "VALIDATION_OT_RULE_ID", "LINE_ID" }, new List<string> { item.VALIDATION_OT_RULE_ID, item.LINE_ID.ToString() });
                CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "VALIDATION_OT_RULE_DETAIL", new List<string> { "VALIDATION_OT_RULE_ID", "LINE_ID" }, new List<string> { item.VALIDATION_OT_RULE_ID, item.LINE_ID.ToString() });
            }
            _unitofWork.Commit(true);
            CacheMethod.ClearCache<validation_ot_rule_detail>();
            CacheMethod.ClearCache<validation_ot_rule_o_filter>();
            CacheMethod.ClearCache<validation_ot_rule_sku_filter>();
            return true;
        }

        /// <summary>
        /// Collects the first element of each key array as a rule id; for example [["R1"],["R2"]]
        /// gives R1 and R2. Detail rows for those ids are deleted before the rule headers, and both
        /// deletes go out in one commit.
        /// </summary>
        public bool DeleteValidationOtRuleById(List<object[]> keyValues)
        {
            List<string> ids = new List<string>();
            for (int i = 0; i < keyValues.Count; i++)
            {
                // An empty inner array throws here before anything is deleted.
                ids.Add(keyValues[i][0].ToString());
            }
            _crud.Delete<validation_ot_rule_detail>(d => ids.Contains(d.VALIDATION_OT_RULE_ID));
            _crud.Delete<validation_ot_rule>(d => ids.Contains(d.VALIDATION_OT_RULE_ID));
            _unitofWork.Commit(true);
            return true;
        }
        #endregion

        public ValidationOtRuleEditDTO GetValidationOtRuleEditDTOById(string ValidationOtRuleId)
        {
            return _baseDataEx.GetEditModel<validation_ot_rule, ValidationOtRuleEditDTO>(ValidationOtRuleId);
        }
        /// <summary>
        /// Detail lines are keyed by rule id and LINE_ID together.
        /// </summary>
        public ValidationOtRuleDetailEditDTO GetValidationOtRuleDetailEditDTOById(ValidationOtRuleDetailQueryDTO query)
        {
            return _baseDataEx.GetEditModel<validation_ot_rule_detail, ValidationOtRuleDetailEditDTO>(query.VALIDATION_OT_RULE_ID, query.LINE_ID);
        }

        /// <summary>
        /// The four list methods differ only in the table searched and the query DTO it maps to.
        /// </summary>
        public List<ValidationOtRuleQueryDTO> GetValidationOtRuleQueryDTOByParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<validation_ot_rule, ValidationOtRuleQueryDTO>(seachParameters);
        }
        public List<ValidationOtRuleOrderFilterQueryDTO> GetValidationOtRuleOrderFilterQueryDTOParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<validation_ot_rule_o_filter, ValidationOtRuleOrderFilterQueryDTO>(seachParameters);
        }
        public List<ValidationOtRuleSkuFilterQueryDTO> GetValidationOtRuleSkuFilterQueryDTOParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<validation_ot_rule_sku_filter, ValidationOtRuleSkuFilterQueryDTO>(seachParameters);
        }
        public List<ValidationOtRuleDetailQueryDTO> GetValidationOtRuleDetailQueryDTOParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<validation_ot_rule_detail, ValidationOtRuleDetailQueryDTO>(seachParameters);
        }

        /// <summary>
        /// SaveModel decides between insert and update using VALIDATION_OT_RULE_ID. The method
        /// returns true whenever SaveModel returns without throwing.
        /// </summary>
        public bool SaveValidationOtRule(ValidationOtRuleEditDTO ValidationOtRuleDto)
        {
            _baseDataEx.SaveModel<validation_ot_rule, ValidationOtRuleEditDTO>(ValidationOtRuleDto, ValidationOtRuleDto.VALIDATION_OT_RULE_ID);
            return true;
        }

        /// <summary>
        /// OrderFilter and SkuFilter arrive as JSON arrays of ConstraintSetValue. A null or empty
        /// string leaves that kind of filter row untouched. "[]" deletes the existing rows and adds
        /// none.
        /// </summary>
        public bool SaveValidationOtRuleDetail(ValidationOtRuleDetailEditDTO DetailDto)
        {
            var orderfilter = DetailDto.OrderFilter;
            var skufilter = DetailDto.SkuFilter;

            CacheManager.GetCache();

            DTO_WMS_WAREHOUSE_INFO wareInfo = SCM.Contract.Common.CommonHelper.GetWarehouseFromSession();
            // Automatic change detection is switched off on the shared context. Nothing here turns
            // it back on, so it stays off for later work on the same context.
            _unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            // Upsert by composite key. An existing row has the DTO mapped onto it and is updated.
            // Otherwise a new entity is mapped and inserted.
            var model = _crud.GetByID<validation_ot_rule_detail>(DetailDto.VALIDATION_OT_RULE_ID, DetailDto.LINE_ID);
            if (model != null)
            {
                WmsAutoMapper.Mapper.Map<ValidationOtRuleDetailEditDTO, validation_ot_rule_detail>(DetailDto, model);
                AutoFillModelData(model);
                _crud.Update<validation_ot_rule_detail>(model);
            }
            else
            {
                model = new validation_ot_rule_detail();
                WmsAutoMapper.Mapper.Map<ValidationOtRuleDetailEditDTO, validation_ot_rule_detail>(DetailDto, model);
                AutoFillModelData(model);
                _crud.Insert<validation_ot_rule_detail>(model);
            }

            SCM.Contract.WebWork.LoginUserClaim user = UserContext.GetLoginUser();
            if (!string.IsNullOrEmpty(orderfilter))
            {

                // Old order filter rows for this rule and line are deleted first, so a save
                // replaces the set instead of appending to it. LINE_ID is compared as decimal? to
                // match the column.
                _crud.Delete<validation_ot_rule_o_filter>(d => d.VALIDATION_OT_RULE_ID == DetailDto.VALIDATION_OT_RULE_ID && d.LINE_ID == (decimal?)DetailDto.LINE_ID);
                var orderset = JsonConvert.DeserializeObject<List<ConstraintSetValue>>(orderfilter);
                if (orderset != null && orderset.Count > 0)
                {
                    List<validation_ot_rule_o_filter> list = new List<validation_ot_rule_o_filter>();
                    // SEQ_NO follows array order from 1; three entries get 1, 2 and 3.
                    decimal seq_no = 1;
                    foreach (var item in orderset)
                    {
                        validation_ot_rule_o_filter detail = new validation_ot_rule_o_filter();
                        // The warehouse comes from the session. When the session holds none, WH_ID
                        // becomes an empty string.
                        detail.WH_ID = wareInfo != null ? wareInfo.WH_GID : string.Empty;
                        // Each row gets a fresh GUID in "N" form: 32 hex digits with no hyphens.
                        detail.GUID = Guid.NewGuid().ToString("N");
                        detail.VALIDATION_OT_RULE_ID = DetailDto.VALIDATION_OT_RULE_ID;
                        detail.LINE_ID = DetailDto.LINE_ID;
                        detail.SEQ_NO = seq_no;
                        detail.OPERATOR = item.op;
                        detail.FILTER_TABLE = item.tableValueSC;
                        detail.FILTER_FIELD = item.filedValue;
                        detail.GROUP = item.group;
                        detail.LOGIC = item.logic;
                        detail.FILTER_VALUE = item.val;
                        AutoFillModelData(detail);
                        CommonMethod.ConvertNULL(detail);
                        list.Add(detail);
                        seq_no++;
                    }
                    // The rows are added directly to the context set rather than through
                    // _crud.Insert. They are written by the commit at the end of the method.
                    _unitofWork.DataContext.validation_ot_rule_order_filter.AddRange(list);
                }
            }
            if (!string.IsNullOrEmpty(skufilter))
            {
                // Same replace-then-rebuild steps as the order filters above, applied to the SKU
                // filter table with its own SEQ_NO count from 1.
                _crud.Delete<validation_ot_rule_sku_filter>(d => d.VALIDATION_OT_RULE_ID == DetailDto.VALIDATION_OT_RULE_ID && d.LINE_ID == (decimal?)DetailDto.LINE_ID);
                var skuset = JsonConvert.DeserializeObject<List<ConstraintSetValue>>(skufilter);
                if (skuset != null && skuset.Count > 0)
                {
                    List<validation_ot_rule_sku_filter> list = new List<validation_ot_rule_sku_filter>();
                    decimal seq_no = 1;
                    foreach (var item in skuset)
                    {
                        validation_ot_rule_sku_filter detail = new validation_ot_rule_sku_filter();
                        detail.WH_ID = wareInfo != null ? wareInfo.WH_GID : string.Empty;
                        detail.GUID = Guid.NewGuid().ToString("N");
                        detail.VALIDATION_OT_RULE_ID = DetailDto.VALIDATION_OT_RULE_ID;
                        detail.LINE_ID = DetailDto.LINE_ID;
                        detail.SEQ_NO = seq_no;
                        detail.OPERATOR = item.op;
                        detail.FILTER_TABLE = item.tableValueSC;
                        detail.FILTER_FIELD = item.filedValue;
                        detail.GROUP = item.group;
                        detail.LOGIC = item.logic;
                        detail.FILTER_VALUE = item.val;
                        AutoFillModelData(detail);
                        CommonMethod.ConvertNULL(detail);
                        list.Add(detail);
                        seq_no++;
                    }
                    _unitofWork.DataContext.validation_ot_rule_sku_filter.AddRange(list);
                }
            }
            // One commit covers the detail upsert, both filter deletes and both batches of new
            // filter rows. If it throws, the caches below are not cleared.
            _unitofWork.Commit(true);
            // All three tables are cleared because this save can change rows in each of them.
            CacheMethod.ClearCache<validation_ot_rule_detail>();
            CacheMethod.ClearCache<validation_ot_rule_o_filter>();
            CacheMethod.ClearCache<validation_ot_rule_sku_filter>();
            return true;
        }
    }
}
