/*
 * Maintains QC rules, their numbered detail lines and, for each line, two lists of filter
 * conditions: receipt-level filters fed from the order JSON, and detail-level filters fed from the
 * SKU JSON. Reads go through BaseDataServiceEx and map rows to edit or query DTOs, and rule
 * headers are saved there too through SaveQcRule. Detail and filter writes are issued through
 * CrudRepositoryBase, the data context or raw delete commands, and each of these methods ends with
 * one _unitofWork.Commit(). Deletes always remove filter rows before the detail rows and headers
 * they belong to. The delete paths and SaveQcRuleDetail clear the affected caches after
 * committing.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.Core.Dapper;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.UserSession;
using SCM.Contract.Common;
using SCM.Core;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Table;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Transactions;
using WmsAutoMapper;
using UserIdentity = Quantum.FrameWorkCore.UserSession.UserIdentity;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 上架质检单验质规则维护
    /// </summary>
    class QcRuleService : BaseService, IQcRuleService
    {
        /// <summary>
        /// Used for reads and for header saves.
        /// </summary>
        private BaseDataServiceEx _baseDataEx;
        /// <summary>
        /// Issues the row deletes, lookups, inserts and updates that each write method then
        /// finishes with _unitofWork.Commit().
        /// </summary>
        private CrudRepositoryBase _crud;
        /// <summary>
        /// Exposes the DataContext used for change-detection settings and bulk AddRange, and the
        /// Commit that ends each write method.
        /// </summary>
        private UnitOfWork<scmwmsContext> _unitofWork;
        private IWmsWorkContext _unity;

        public QcRuleService(BaseDataServiceEx baseDataEx, CrudRepositoryBase crud, UnitOfWork<scmwmsContext> unitOfWork, IWmsWorkContext unity)
        {
            _baseDataEx = baseDataEx;
            _crud = crud;
            _unitofWork = unitOfWork;
            _unity = unity;
        }
        /// <summary>
        /// [Add] [Enter] [CreatePerson] [CreateDate] [Login] [Editor] [EditDate] [LoginWhGid]
        /// </summary>
        public void AutoFillModelData<T>(T oraModel)
        {
            // Runs on the detail row and on every filter row before they are added: first
            // CommonMethod with the work context, then the base service.
            CommonMethod.AutoFillModelData(oraModel, _unity);
            base.AutoFillModelData(oraModel);
        }

        /// <summary>
        /// 根据主键删除 qc_rule
        /// </summary>
        /// <returns></returns>
        public bool DeleteQcRuleById(List<object[]> keyValues)
        {
            // Only the first element of each key array is used as the rule id. The ids are
            // collected first so that each table is filtered by one Contains over the whole set.
            var ids = new List<string>(keyValues.Count);
            for (int i = 0; i < keyValues.Count; i++)
            {
                ids.Add(keyValues[i][0].ToString());
            }
            // Filter rows and detail rows are deleted before their rule headers, and all deletes are
            // committed together by the single commit below.
            _crud.Delete<qc_rule_receipt_filter>(d => ids.Contains(d.QC_RULE_ID));
            _crud.Delete<qc_rule_detail_filter>(d => ids.Contains(d.QC_RULE_ID));
            _crud.Delete<qc_rule_detail>(d => ids.Contains(d.QC_RULE_ID));
            _crud.Delete<qc_rule>(d => ids.Contains(d.QC_RULE_ID));
            _unitofWork.Commit();
            // All four caches are cleared, matching the four tables deleted above, and only once
            // Commit has returned.
            CacheMethod.ClearCache<qc_rule>(true);
            CacheMethod.ClearCache<qc_rule_detail>(true);
            CacheMethod.ClearCache<qc_rule_receipt_filter>(true);
            CacheMethod.ClearCache<qc_rule_detail_filter>(true);
            return true;
        }

        /// <summary>
        /// 根据主键  获取qc_rule 编辑Dto
        /// </summary>
        /// <returns></returns>
        public QcRuleEditDTO GetQcRuleEditDTOById(string QcRuleId)
        {
            return _baseDataEx.GetEditModel<qc_rule, QcRuleEditDTO>(QcRuleId);
        }

        /// <summary>
        /// 根据主键  获取qc_rule_detail 编辑Dto
        /// </summary>
        /// <returns></returns>
        public QcRuleDetailEditDTO GetQcRuleDetailEditDTOById(params object[] QcRuleId)
        {
            // Takes its key as params because a detail row is identified by more than one value,
            // as the rule id plus line id lookups elsewhere in this class show.
            return _baseDataEx.GetEditModel<qc_rule_detail, QcRuleDetailEditDTO>(QcRuleId);
        }

        /// <summary>
        /// 根据查询参数 获取qc_rule列表 查询dto
        /// </summary>
        /// <returns></returns>
        public List<QcRuleQueryDTO> GetQcRuleQueryDTOByParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<qc_rule, QcRuleQueryDTO>(seachParameters);
        }
        /// <summary>
        /// 根据查询参数 获取List列表 查询dto
        /// </summary>
        /// <returns></returns>
        public List<QcRuleDetailFilterQueryDTO> GetQcRuleDetailFilterQueryByParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<qc_rule_detail_filter, QcRuleDetailFilterQueryDTO>(seachParameters);
        }
        /// <summary>
        /// 根据查询参数 获取List列表 查询dto
        /// </summary>
        /// <returns></returns>
        public List<QcRuleReceiptFilterQueryDTO> GetQcRuleReceiptFilterQueryByParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<qc_rule_receipt_filter, QcRuleReceiptFilterQueryDTO>(seachParameters);
        }
        /// <summary>
        /// 根据查询参数 获取qc_rule_detail列表 查询dto
        /// </summary>
        /// <returns></returns>
        public List<QcRuleDetailQueryDTO> GetQcRuleDetailQueryByParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<qc_rule_detail, QcRuleDetailQueryDTO>(seachParameters);
        }
        /// <summary>
        /// 根据主表ids
        /// </summary>
        /// <param name="ruleIds"></param>
        /// <returns></returns>
        public List<qc_rule_detail> GetRulDetails(IEnumerable<string> ruleIds)
        {
            // Loads the detail rows for all the given rule ids in one query rather than one query
            // per rule.
            return _crud.GetByQuery<qc_rule_detail>(n => ruleIds.Contains(n.QC_RULE_ID));
        }
        /// <summary>
        /// 保存qc_rule
        /// </summary>
        /// <returns></returns>
        public bool SaveQcRule(QcRuleEditDTO QcRuleDto)
        {
            // Only the header is saved here. Detail lines and their filters are saved separately
            // through SaveQcRuleDetail, and this method clears no cache.
            _baseDataEx.SaveModel<qc_rule, QcRuleEditDTO>(QcRuleDto, QcRuleDto.QC_RULE_ID);
            return true;
        }

        /// <summary>
        /// 保存qc_rule明细
        /// </summary>
        /// <returns></returns>
        public bool SaveQcRuleDetail(QcRuleDetailEditDTO DetailDto)
        {
            // Both JSON strings are read up front. A null or empty string leaves that dimension's
            // existing filter rows untouched, while a JSON empty array deletes them and adds none.
            var orderValueSetJson = DetailDto.OrderContraintValue;
            var SkuValueSetJson = DetailDto.SkuContraintValue;

            CacheManager cache = CacheManager.GetCache();
            DTO_WMS_WAREHOUSE_INFO dto_info = CommonHelper.GetWarehouseFromSession();

            // With automatic change detection off, EF Core does not scan tracked entities for
            // property edits on its own, so the updated detail row is handed explicitly to
            // _crud.Update. The setting stays off on this shared context after the method returns.
            _unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            // The lookup uses the DTO's incoming LINE_ID. When no row matches, as for a new line,
            // the insert branch is taken.
            var model = _crud.GetByID<qc_rule_detail>(DetailDto.QC_RULE_ID, DetailDto.LINE_ID);
            if (model != null)
            {
                DetailDto.Map(model);
                AutoFillModelData(model);
                _crud.Update(model);
            }
            else
            {
                DetailDto.LINE_ID = GetMaxLineId(DetailDto.QC_RULE_ID) + 1;
                model = new qc_rule_detail();
                DetailDto.Map(model);
                AutoFillModelData(model);
                _crud.Insert(model);
            }

            UserIdentity user = UserContext.GetLoginUser();

            //订单维度
            if (!string.IsNullOrEmpty(orderValueSetJson))
            {
                // Existing receipt filters for this rule line are deleted before the JSON is
                // parsed, so a change replaces the whole list. Malformed JSON makes
                // DeserializeObject throw after this delete call but before Commit runs.
                _crud.Delete<qc_rule_receipt_filter>(d => d.QC_RULE_ID == DetailDto.QC_RULE_ID && d.LINE_ID == DetailDto.LINE_ID);//删除原约束吃数据
                var orderjsonValues = Newtonsoft.Json.JsonConvert.DeserializeObject<List<ConstraintSetValue>>(orderValueSetJson);
                if (orderjsonValues != null && orderjsonValues.Count > 0)
                {
                    var orderFilters = new List<qc_rule_receipt_filter>();
                    // SEQ_NO follows the JSON order starting at 1, so three conditions get 1, 2
                    // and 3. WH_ID falls back to an empty string when the session has no
                    // warehouse, and each row gets a new 32-character hex GUID from format N.
                    decimal oseq = 1;
                    foreach (var item in orderjsonValues)
                    {
                        var filter = new qc_rule_receipt_filter();
                        filter.WH_ID = dto_info != null ? dto_info.WH_GID : string.Empty;
                        filter.GUID = Guid.NewGuid().ToString("N");
                        filter.QC_RULE_ID = DetailDto.QC_RULE_ID;
                        filter.LINE_ID = DetailDto.LINE_ID;
                        filter.SEQ_NO = oseq;
                        filter.OPERATOR = item.op;
                        filter.FILTER_TABLE = item.tableValueSC;
                        filter.FILTER_FIELD = item.filedValue;
                        filter.GROUP = item.group;
                        filter.LOGIC = item.logic;
                        filter.FILTER_VALUE = item.val;
                        AutoFillModelData(filter);
                        CommonMethod.ConvertNULL(filter);
                        orderFilters.Add(filter);
                        oseq++;
                    }
                    //批量插入
                    _unitofWork.DataContext.qc_rule_receipt_filter.AddRange(orderFilters);
                }
            }

            //sku维度
            if (!string.IsNullOrEmpty(SkuValueSetJson))
            {
                // Same replace-all pattern as the receipt filters, applied to the detail filter
                // table with its own SEQ_NO counter that starts again at 1.
                _crud.Delete<qc_rule_detail_filter>(d => d.QC_RULE_ID == DetailDto.QC_RULE_ID && d.LINE_ID == DetailDto.LINE_ID);//删除原约束吃数据
                var skujsonValues = Newtonsoft.Json.JsonConvert.DeserializeObject<List<ConstraintSetValue>>(SkuValueSetJson);
                if (skujsonValues != null && skujsonValues.Count > 0)
                {
                    var skuFilters = new List<qc_rule_detail_filter>();
                    decimal sseq = 1;
                    foreach (var item in skujsonValues)
                    {
                        var filter = new qc_rule_detail_filter();
                        filter.WH_ID = dto_info != null ? dto_info.WH_GID : string.Empty;
                        filter.GUID = Guid.NewGuid().ToString("N");
                        filter.QC_RULE_ID = DetailDto.QC_RULE_ID;
                        filter.LINE_ID = DetailDto.LINE_ID;
                        filter.SEQ_NO = sseq;
                        filter.OPERATOR = item.op;
                        filter.FILTER_TABLE = item.tableValueSC;
                        filter.FILTER_FIELD = item.filedValue;
                        filter.GROUP = item.group;
                        filter.LOGIC = item.logic;
                        filter.FILTER_VALUE = item.val;
                        AutoFillModelData(filter);
                        CommonMethod.ConvertNULL(filter);
                        skuFilters.Add(filter);
                        sseq++;
                    }
                    //批量插入
                    _unitofWork.DataContext.qc_rule_detail_filter.AddRange(skuFilters);
                }
            }

            // One commit covers the detail insert or update and both filter rewrites. The caches
            // are cleared only after it returns, so a commit that throws leaves them as they were.
            _unitofWork.Commit();
            CacheMethod.ClearCache<qc_rule_detail>();
            CacheMethod.ClearCache<qc_rule_receipt_filter>();
            CacheMethod.ClearCache<qc_rule_detail_filter>();

            return true;
        }

        private decimal GetMaxLineId(string qcRuleId)
        {
            // Picks the row with the largest LINE_ID for the rule. With no rows, FirstOrDefault
            // yields null and the method returns 0.
            var line = _crud.GetQueryableByQuery<qc_rule_detail>(n => n.QC_RULE_ID == qcRuleId, false).OrderByDescending(x => x.LINE_ID).FirstOrDefault();
            return line?.LINE_ID ?? 0;
        }

        /// <summary>
        /// 根据主表ID和明细行ID删除
        /// </summary>
        /// <param name="dto"></param>
        /// <returns></returns>
        public bool DeleteQcRuleDetail(List<QcRuleDetailQueryDTO> dto)
        {
            // Each DTO is deleted by its composite key, rule id plus LINE_ID converted to text.
            // Both filter tables are cleared before the detail row itself, and an empty list still
            // commits and clears the caches.
            foreach (var item in dto)
            {
                CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "QC_RULE_DETAIL_FILTER", new List<string> { "QC_RULE_ID", "LINE_ID" }, new List<string> { item.QC_RULE_ID, item.LINE_ID.ToString() });
                CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "QC_RULE_RECEIPT_FILTER", new List<string> { "QC_RULE_ID", "LINE_ID" }, new List<string> { item.QC_RULE_ID, item.LINE_ID.ToString() });
                CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "QC_RULE_DETAIL", new List<string> { "QC_RULE_ID", "LINE_ID" }, new List<string> { item.QC_RULE_ID, item.LINE_ID.ToString() });
            }

            // A single commit follows the loop, after every item's delete commands have been
            // issued.
            _unitofWork.Commit();
            CacheMethod.ClearCache<qc_rule_detail>(true);
            CacheMethod.ClearCache<qc_rule_receipt_filter>(true);
            CacheMethod.ClearCache<qc_rule_detail_filter>(true);
            return true;
        }
    }
}
