/*
 * Maintains putaway rules: a header row, the detail lines under it, and for each line a set of
 * parameter rows plus order, receiving and SKU filter rows, all tied together by PUTAWAY_RULE_ID.
 * Lookups, paged searches and simple header or parameter saves go to BaseDataServiceEx, which
 * takes the entity type, the DTO type and the key values. Deletes send raw delete commands for
 * each table through the shared unit of work, handling child tables before the rule itself, and
 * then clear the cached rule, detail and parameter data. SavePutawayRuleDetail inserts or updates
 * one detail line, rebuilds its child rows from JSON strings carried on the DTO, and commits
 * everything once at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Data;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;

using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;

using Quantum.USCMService.ServiceContracts;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;

using Quantum.FrameWorkCore.JsonEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.BaseClass.Service;

namespace SCM.WMS7.Service 
{ 
	class PutawayRuleService  : BaseService, IPutawayRuleService
	{		
		/// <summary>
		/// Generic reader and writer used by the get, query and simple save methods; key values are
		/// passed after the DTO, in the order each method lists them.
		/// </summary>
		private readonly BaseDataServiceEx _baseDataEx;
		
		private readonly CrudRepositoryBase _crud;
		
		/// <summary>
		/// Unit of work handed to the raw delete helpers and committed by DeletePutawayDetail;
		/// SavePutawayRuleDetail does not use this field.
		/// </summary>
		private readonly UnitOfWork<scmwmsContext> _unitofWork;
		
		/// <summary>
		/// Work context passed to CommonMethod.AutoFillModelData when shared columns are stamped
		/// onto entities.
		/// </summary>
		private readonly Quantum.Framework.IWmsWorkContext _unity;
		
		public PutawayRuleService(BaseDataServiceEx baseDataEx,CrudRepositoryBase crud,UnitOfWork<scmwmsContext> unitofWork,Quantum.Framework.IWmsWorkContext unity)
		{ 
			_baseDataEx = baseDataEx;
			_crud = crud;
			_unitofWork = unitofWork;
			_unity = unity;
		}
		
		
		/// <summary>
		/// Fills shared columns on any entity, first from the work context through CommonMethod and
		/// then through BaseService's own fill. SavePutawayRuleDetail calls it on the detail row
		/// and on each filter row, and on each parameter row built from JSON, before ConvertNULL
		/// runs.
		/// </summary>
		public void AutoFillModelData<T>(T oraModel)
		{ 
			CommonMethod.AutoFillModelData(oraModel,_unity);
			base.AutoFillModelData(oraModel);
		}


	    /// <summary>
	    /// Deletes whole rules with all their child rows. Each list entry is an object array whose
	    /// first element is the rule ID, so [["R1"],["R2"]] becomes the ID list "R1","R2". On
	    /// success it returns an empty string and on any failure the exception message, so callers
	    /// must check for a non-empty result rather than catch.
	    /// </summary>
	    public string DeletePutawayRuleById(List<object[]> PutawayRuleIDs)
	    {
	        string returnString = "";
	        try
	        {
	            // An empty or null inner array throws here and comes back through the catch as its
	            // message; ToString means non-string IDs are matched by their text form.
	            var PutawayRuleIds = PutawayRuleIDs.Select(n => n[0].ToString()).ToList();


	            // All six tables carry this column, so one IN-list delete per table removes every
	            // row that belongs to the chosen rules.
	            string sqlWhreKey = "PUTAWAY_RULE_ID";            

	            //删除规则参数
	            CommonMethod.ExecuteDeleteSqlCommandInId(_unitofWork, "PUTAWAY_RULE_PARAS_DETAIL", sqlWhreKey, PutawayRuleIds);
                 //删除规则明细
                CommonMethod.ExecuteDeleteSqlCommandInId(_unitofWork, "PUTAWAY_RULE_DETAIL", sqlWhreKey, PutawayRuleIds);
                //删除定单限制
                CommonMethod.ExecuteDeleteSqlCommandInId(_unitofWork, "PUTAWAY_RULE_ORDER_FILTER", sqlWhreKey, PutawayRuleIds);
                //删除收货限制
                CommonMethod.ExecuteDeleteSqlCommandInId(_unitofWork, "PUTAWAY_RULE_RECEIVING_FILTER", sqlWhreKey, PutawayRuleIds);
                //删除SKU限制
                CommonMethod.ExecuteDeleteSqlCommandInId(_unitofWork, "PUTAWAY_RULE_SKU_FILTER", sqlWhreKey, PutawayRuleIds);


	            //删除规则
	            CommonMethod.ExecuteDeleteSqlCommandInId(_unitofWork, "PUTAWAY_RULE", sqlWhreKey,PutawayRuleIds);

                // Only the detail, parameter and header caches are cleared; no cache is cleared
                // here for the three filter tables.
                CacheMethod.ClearCache<SCM.WMS7.Model.Models.putaway_rule_detail>();
                CacheMethod.ClearCache<SCM.WMS7.Model.Models.putaway_rule_paras_detail>();
                CacheMethod.ClearCache<SCM.WMS7.Model.Models.putaway_rule>();

                return returnString;
	        }
	        catch (Exception e)
	        {
	            // Exceptions become the return value and are never rethrown, so a failure after
	            // some tables have been handled still reaches the caller only as text.
	            return e.Message;
	        }
	       
	    }

 


        /// <summary>
        /// 删除上架规则明件
        /// SCM.WMS7.Service.IService.IPutawayRuleService
        /// </summary>
        /// <returns></returns>
        public bool DeletePutawayDetail(List<PutawayRuleDetailQueryDTO> putawayRuleDetailQueryList)
        {
            // Each DTO names one detail line by rule ID and LINE_ID. Parameter rows point at their
            // detail line through PTD_LINE_ID, so that column is matched for them, while detail
            // and filter rows carry the line number in LINE_ID. An empty list skips the loop and
            // still commits and clears the caches.
            foreach (var putawayRuleDetailQueryDTO in putawayRuleDetailQueryList)
            {

                //删除规则参数
                CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "PUTAWAY_RULE_PARAS_DETAIL", new List<string>() { "PUTAWAY_RULE_ID", "PTD_LINE_ID" }, new List<string> { putawayRuleDetailQueryDTO.PUTAWAY_RULE_ID, putawayRuleDetailQueryDTO.LINE_ID.ToString() });

                //删除规则详情
                CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "PUTAWAY_RULE_DETAIL", new List<string>() { "PUTAWAY_RULE_ID", "LINE_ID" }, new List<string> { putawayRuleDetailQueryDTO.PUTAWAY_RULE_ID, putawayRuleDetailQueryDTO.LINE_ID.ToString() });

                //删除定单限制
                CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "PUTAWAY_RULE_ORDER_FILTER", new List<string>() { "PUTAWAY_RULE_ID", "LINE_ID" }, new List<string> { putawayRuleDetailQueryDTO.PUTAWAY_RULE_ID, putawayRuleDetailQueryDTO.LINE_ID.ToString() });

                //删除收货限制

                CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "PUTAWAY_RULE_RECEIVING_FILTER", new List<string>() { "PUTAWAY_RULE_ID", "LINE_ID" }, new List<string> { putawayRuleDetailQueryDTO.PUTAWAY_RULE_ID, putawayRuleDetailQueryDTO.LINE_ID.ToString() });

                //删除SKU限制
                CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "PUTAWAY_RULE_SKU_FILTER", new List<string>() { "PUTAWAY_RULE_ID", "LINE_ID" }, new List<string> { putawayRuleDetailQueryDTO.PUTAWAY_RULE_ID, putawayRuleDetailQueryDTO.LINE_ID.ToString() });
            }

            // Commit runs once, after the deletes for every listed line have been issued; this
            // method has no catch, so any exception goes straight to the caller.
            _unitofWork.Commit();

            // The rule header cache is left alone because this method deletes no header rows.
            CacheMethod.ClearCache<SCM.WMS7.Model.Models.putaway_rule_detail>();
            CacheMethod.ClearCache<SCM.WMS7.Model.Models.putaway_rule_paras_detail>();

            // Returns true whenever the loop and the commit finish without throwing.
            return true;
        }


        /// <summary>
		/// 通过ID获取上架规则
		/// SCM.WMS7.Service.IService.IPutawayRuleService
		/// </summary>
		/// <returns></returns>
		public PutawayRuleEditDTO GetPutawayRuleEditDTOById(string PutawayRuleId)
		{ 
		    // Loads the rule header by its single key and maps it to the edit DTO.
		    return _baseDataEx.GetEditModel<putaway_rule, PutawayRuleEditDTO>(PutawayRuleId);
		}


        /// <summary>
		/// 通过ID获取上架查询参数
		/// SCM.WMS7.Service.IService.IPutawayRuleService
		/// </summary>
		/// <returns></returns>
        public PutawayRuleParasDetailEditDTO GetPutawayRuleParasDetailEditDTOById(PutawayRuleParasDetailQueryDTO putawayRuleParasDetailQueryDTO)
        {
            // Key values are passed in the order rule ID, RSV_SORT_ID, LINE_ID, while
            // SavePutawayRuleParasDetail saves with only rule ID and LINE_ID.
            return _baseDataEx.GetEditModel<putaway_rule_paras_detail, PutawayRuleParasDetailEditDTO>(putawayRuleParasDetailQueryDTO.PUTAWAY_RULE_ID, putawayRuleParasDetailQueryDTO.RSV_SORT_ID, putawayRuleParasDetailQueryDTO.LINE_ID);
        }

        /// <summary>
        /// 保存上架查询参数
        /// </summary>
        /// <returns></returns>
        public bool SavePutawayRuleParasDetail(PutawayRuleParasDetailEditDTO putawayRuleParasDetailEditDTO)
        {
            // Inserts or updates the parameter row by the table's key, rule ID and LINE_ID.
            _baseDataEx.SaveModel<putaway_rule_paras_detail, PutawayRuleParasDetailEditDTO>(putawayRuleParasDetailEditDTO, putawayRuleParasDetailEditDTO.PUTAWAY_RULE_ID, putawayRuleParasDetailEditDTO.LINE_ID);
            // Returns true whenever SaveModel returns without throwing.
            return true;
        }

		/// <summary>
		/// 分页查询上架规则
		/// SCM.WMS7.Service.IService.IPutawayRuleService
		/// </summary>
		/// <returns></returns>
		public List<PutawayRuleQueryDTO> GetPutawayRuleQueryDTOByParam(SearchParameters seachParameters)
		{ 
		    // Paged header search; filtering, sorting and paging all come from the
		    // SearchParameters.
		    return _baseDataEx.GetQueryModeList<putaway_rule, PutawayRuleQueryDTO>(seachParameters);
		}


		/// <summary>
		/// 保存上架规则详情（修改，新建）
		/// SCM.WMS7.Service.IService.IPutawayRuleService
		/// </summary>
		/// <returns></returns>
        public List<SyncResult> SavePutawayRuleDetail(PutawayRuleDetailEditDTO putawayRuleDetailEditDTO)
        {
            // Holds one SyncResult for this line, which is returned only on success because the
            // failure path throws.
            List<SyncResult> returnList = new List<SyncResult>();
            // These locals resolved from the container hide the injected _crud and _unitofWork
            // fields, so every read, delete, add and commit below goes through this resolved unit
            // of work.
            var unity = SCM.WMS7.Service.Tools.UnityTool.GetUnityContainer();
            var _crud = unity.Resolve<CrudRepositoryBase>();
            var _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var _nextNumGenerator = unity.Resolve<NextNumGenService>();

            // Rows passed to AddRange are still tracked as Added with this off; only the automatic
            // scan of already tracked entities for edits is skipped.
            _unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false; // 关掉变更追踪，提升批量插入速度

            try
            {
                // The lookup by rule ID plus LINE_ID decides between the update branch and the
                // insert branch below.
                var model = _crud.GetByID<putaway_rule_detail>(putawayRuleDetailEditDTO.PUTAWAY_RULE_ID, putawayRuleDetailEditDTO.LINE_ID);

                if (model != null)
                {
                    // Copies the DTO onto the loaded entity in place, so every field the mapping
                    // sets overwrites the stored value.
                    WmsAutoMapper.Mapper.Map(putawayRuleDetailEditDTO, model);

                    AutoFillModelData(model);
                    model.ConvertNULL();
                    _crud.Update(model);

                    // Parameter rows of this line are removed before they are rebuilt; because
                    // this delete runs even when PutawayStrategyValue is empty, saving without a
                    // strategy value leaves the line with no parameter rows.
                    _crud.Delete<putaway_rule_paras_detail>(d => d.PUTAWAY_RULE_ID == putawayRuleDetailEditDTO.PUTAWAY_RULE_ID && d.PTD_LINE_ID == putawayRuleDetailEditDTO.LINE_ID);


                    //加入上架规则限制明细
                    if (!string.IsNullOrEmpty(putawayRuleDetailEditDTO.PutawayStrategyValue))
                    {
                        // The JSON must hold an array of PutawayRuleSetValue; a null or empty
                        // result adds nothing, so the line stays cleared.
                        var list = putawayRuleDetailEditDTO.PutawayStrategyValue.JsonDeserializeObject<List<PutawayRuleSetValue>>();

                        if (list != null && list.Count > 0)
                        {
                            var putawayRuleParasDetailList = new List<putaway_rule_paras_detail>();

                            //parameter = 1
                            decimal parameterValue = 1;
                            // parameterValue counts entries from 1, and only the entry where it
                            // equals 1, the first one, becomes a row; later entries are counted
                            // and dropped, so at most one parameter row is written per save.
                            foreach (var data in list)
                            {
                                if (parameterValue == 1)
                                {
                                    var putawayRuleParasDetail = new putaway_rule_paras_detail();

                                    putawayRuleParasDetail.PUTAWAY_RULE_ID = putawayRuleDetailEditDTO.PUTAWAY_RULE_ID;
                                    // Line numbers step by ten from the sort id: sortId 0 gives 10
                                    // and sortId 2 gives (2+1)*10 = 30. The zero test gives the
                                    // same 10 the formula would.
                                    putawayRuleParasDetail.LINE_ID = data.sortId == 0 ? 10 : (data.sortId + 1) * 10;
                                    // PTD_LINE_ID is the link back to the detail line, and it is
                                    // the column that the delete above and DeletePutawayDetail
                                    // match on.
                                    putawayRuleParasDetail.PTD_LINE_ID = putawayRuleDetailEditDTO.LINE_ID; //采用规则的行号
                                    putawayRuleParasDetail.WH_ID = putawayRuleDetailEditDTO.WH_ID;
                                    putawayRuleParasDetail.PARAMETER = "@PARAMETER1";
                                    putawayRuleParasDetail.TABLE_FIELD = data.table_field;
                                    putawayRuleParasDetail.OPERATOR = data.op;
                                    putawayRuleParasDetail.VALUE_TABLE = data.value_table;
                                    putawayRuleParasDetail.VALUE_FIELD = data.value_field;

                                    AutoFillModelData(putawayRuleParasDetail);
                                    putawayRuleParasDetail.ConvertNULL();

                                    putawayRuleParasDetailList.Add(putawayRuleParasDetail);
                                }

                                parameterValue++;
                            }

                            // AddRange only stages the rows in the context; nothing is written
                            // before the commit near the end of the method.
                            _unitofWork.DataContext.putaway_rule_paras_detail.AddRange(putawayRuleParasDetailList);
                        }
                    }

                    //加入上架定单限制明细

                    _crud.Delete<putaway_rule_order_filter>(d => d.PUTAWAY_RULE_ID == putawayRuleDetailEditDTO.PUTAWAY_RULE_ID && d.LINE_ID == putawayRuleDetailEditDTO.LINE_ID);
                    // Order filters of this line were just deleted, so an empty
                    // OrderContraintValue clears them; otherwise each JSON entry becomes one row.
                    if (!string.IsNullOrEmpty(putawayRuleDetailEditDTO.OrderContraintValue))
                    {
                        // Unlike the strategy list, every entry of this ConstraintSetValue array
                        // is kept.
                        var list = putawayRuleDetailEditDTO.OrderContraintValue.JsonDeserializeObject<List<ConstraintSetValue>>();
                        if (list != null && list.Count > 0)
                        {
                            var putawayRuleOrderFilterList = new List<putaway_rule_order_filter>();

                            //parameter = 1
                            decimal parameterValue = 1;
                            // SEQ_NO follows list position from 1, so three JSON entries become
                            // SEQ_NO 1, 2 and 3 in the order they were sent.
                            foreach (var data in list)
                            {

                                var putawayRuleOrderFilter = new putaway_rule_order_filter();

                                putawayRuleOrderFilter.WH_ID = putawayRuleDetailEditDTO.WH_ID;
                                // Format "N" gives 32 hex digits without hyphens, upper-cased
                                // here, so each filter row gets a fresh GUID on every save.
                                putawayRuleOrderFilter.GUID = Guid.NewGuid().ToString("N").ToUpper();
                                putawayRuleOrderFilter.PUTAWAY_RULE_ID = putawayRuleDetailEditDTO.PUTAWAY_RULE_ID;
                                putawayRuleOrderFilter.LINE_ID = putawayRuleDetailEditDTO.LINE_ID;
                                putawayRuleOrderFilter.SEQ_NO = parameterValue;


                                putawayRuleOrderFilter.OPERATOR = data.op;

                                // Order filters always name the RECEIPT table, stored as the enum
                                // member's name.
                                putawayRuleOrderFilter.FILTER_TABLE = FilterDataBaseTableType.RECEIPT.ToString();

                                putawayRuleOrderFilter.FILTER_FIELD = data.filedValue;
                            // GROUP and LOGIC are copied as sent, so how conditions are grouped
                            // and joined is decided entirely by the client's JSON.
                            putawayRuleOrderFilter.GROUP = data.group;
                                putawayRuleOrderFilter.LOGIC = data.logic;
                                putawayRuleOrderFilter.FILTER_VALUE = data.val;

                                AutoFillModelData(putawayRuleOrderFilter);
                                putawayRuleOrderFilter.ConvertNULL();

                                putawayRuleOrderFilterList.Add(putawayRuleOrderFilter);

                                parameterValue++;

                            }

                            _unitofWork.DataContext.putaway_rule_order_filter.AddRange(putawayRuleOrderFilterList);
                        }
                    }

                    //加入上架收货限制明细
                    _crud.Delete<putaway_rule_receiving_filter>(d => d.PUTAWAY_RULE_ID == putawayRuleDetailEditDTO.PUTAWAY_RULE_ID && d.LINE_ID == putawayRuleDetailEditDTO.LINE_ID);
                    // Receiving filters follow the same delete-then-rebuild pattern, read from
                    // ReceivingContraintValue.
                    if (!string.IsNullOrEmpty(putawayRuleDetailEditDTO.ReceivingContraintValue))
                    {
                        var list = putawayRuleDetailEditDTO.ReceivingContraintValue.JsonDeserializeObject<List<ConstraintSetValue>>();
                        if (list != null && list.Count > 0)
                        {
                            var putawayRuleReceivingFilterList = new List<putaway_rule_receiving_filter>();

                            //parameter = 1
                            decimal parameterValue = 1;
                            foreach (var data in list)
                            {

                                var putawayRuleReceivingFilter = new putaway_rule_receiving_filter();

                                putawayRuleReceivingFilter.WH_ID = putawayRuleDetailEditDTO.WH_ID;
                                putawayRuleReceivingFilter.GUID = Guid.NewGuid().ToString("N").ToUpper();
                                putawayRuleReceivingFilter.PUTAWAY_RULE_ID = putawayRuleDetailEditDTO.PUTAWAY_RULE_ID;
                                putawayRuleReceivingFilter.LINE_ID = putawayRuleDetailEditDTO.LINE_ID;
                                putawayRuleReceivingFilter.SEQ_NO = parameterValue;


                                putawayRuleReceivingFilter.OPERATOR = data.op;

                                // Receiving filters name RECEIPT_DETAIL_HISTORY rather than
                                // RECEIPT.
                                putawayRuleReceivingFilter.FILTER_TABLE = FilterDataBaseTableType.RECEIPT_DETAIL_HISTORY.ToString();

                                putawayRuleReceivingFilter.FILTER_FIELD = data.filedValue;
                            putawayRuleReceivingFilter.GROUP = data.group;
                                putawayRuleReceivingFilter.LOGIC = data.logic;
                                putawayRuleReceivingFilter.FILTER_VALUE = data.val;

                                AutoFillModelData(putawayRuleReceivingFilter);
                                putawayRuleReceivingFilter.ConvertNULL();

                                putawayRuleReceivingFilterList.Add(putawayRuleReceivingFilter);

                                parameterValue++;

                            }

                            _unitofWork.DataContext.putaway_rule_receiving_filter.AddRange(putawayRuleReceivingFilterList);
                        }
                    }

					//加入上架SKU限制明细
                    _crud.Delete<putaway_rule_sku_filter>(d => d.PUTAWAY_RULE_ID == putawayRuleDetailEditDTO.PUTAWAY_RULE_ID && d.LINE_ID == putawayRuleDetailEditDTO.LINE_ID);
                    // SKU filters follow the same delete-then-rebuild pattern, read from
                    // SkuContraintValue.
                    if (!string.IsNullOrEmpty(putawayRuleDetailEditDTO.SkuContraintValue))
                    {
                        var list = putawayRuleDetailEditDTO.SkuContraintValue.JsonDeserializeObject<List<ConstraintSetValue>>();
                        if (list != null && list.Count > 0)
                        {
                            var putawayRuleSkuFilterList = new List<putaway_rule_sku_filter>();

                            //parameter = 1
                            decimal parameterValue = 1;
                            foreach (var data in list)
                            {

                                var putawayRuleSkuFilter = new putaway_rule_sku_filter();

                                putawayRuleSkuFilter.WH_ID = putawayRuleDetailEditDTO.WH_ID;
                                putawayRuleSkuFilter.GUID = Guid.NewGuid().ToString("N").ToUpper();
                                putawayRuleSkuFilter.PUTAWAY_RULE_ID = putawayRuleDetailEditDTO.PUTAWAY_RULE_ID;
                                putawayRuleSkuFilter.LINE_ID = putawayRuleDetailEditDTO.LINE_ID;
                                putawayRuleSkuFilter.SEQ_NO = parameterValue;


                                putawayRuleSkuFilter.OPERATOR = data.op;

                                // SKU filters always name the SKU table.
                                putawayRuleSkuFilter.FILTER_TABLE = FilterDataBaseTableType.SKU.ToString();

                                putawayRuleSkuFilter.FILTER_FIELD = data.filedValue;
                            putawayRuleSkuFilter.GROUP = data.group;
                                putawayRuleSkuFilter.LOGIC = data.logic;
                                putawayRuleSkuFilter.FILTER_VALUE = data.val;

                                AutoFillModelData(putawayRuleSkuFilter);
                                putawayRuleSkuFilter.ConvertNULL();

                                putawayRuleSkuFilterList.Add(putawayRuleSkuFilter);

                                parameterValue++;

                            }

                            _unitofWork.DataContext.putaway_rule_sku_filter.AddRange(putawayRuleSkuFilterList);
                        }
                    }

                }
                else
                {
                    // New line: the detail row is built from the DTO, so its key is the DTO's
                    // PUTAWAY_RULE_ID and LINE_ID. No child rows are deleted in this branch.
                    var putawayRuleDetail = WmsAutoMapper.Mapper.Map<putaway_rule_detail>(putawayRuleDetailEditDTO);

                    AutoFillModelData(putawayRuleDetail);
                    putawayRuleDetail.ConvertNULL();

                    _crud.Insert(putawayRuleDetail);


                    //加入上架规则限制明细
                    if (!string.IsNullOrEmpty(putawayRuleDetailEditDTO.PutawayStrategyValue))
                    {
                        var list = putawayRuleDetailEditDTO.PutawayStrategyValue.JsonDeserializeObject<List<PutawayRuleSetValue>>();

                        if (list != null && list.Count > 0)
                        {
                            var putawayRuleParasDetailList = new List<putaway_rule_paras_detail>();

                            //parameter = 1
                            decimal parameterValue = 1;
                            foreach (var data in list)
                            {
                                // As in the update branch, only the first JSON entry becomes a
                                // parameter row.
                                if (parameterValue == 1)
                                {
                                    var putawayRuleParasDetail = new putaway_rule_paras_detail();

                                    putawayRuleParasDetail.PUTAWAY_RULE_ID = putawayRuleDetailEditDTO.PUTAWAY_RULE_ID;
                                    // Same numbering as the update branch: sortId 0 gives 10 and
                                    // sortId 1 gives 20.
                                    putawayRuleParasDetail.LINE_ID = data.sortId == 0 ? 10 : (data.sortId + 1) * 10;
                                    putawayRuleParasDetail.PTD_LINE_ID = putawayRuleDetailEditDTO.LINE_ID; //采用规则的行号
                                    putawayRuleParasDetail.WH_ID = putawayRuleDetailEditDTO.WH_ID;
                                    putawayRuleParasDetail.PARAMETER = "@PARAMETER1";
                                    putawayRuleParasDetail.TABLE_FIELD = data.table_field;
                                    putawayRuleParasDetail.OPERATOR = data.op;
                                    putawayRuleParasDetail.VALUE_TABLE = data.value_table;
                                    putawayRuleParasDetail.VALUE_FIELD = data.value_field;

                                    AutoFillModelData(putawayRuleParasDetail);
                                    putawayRuleParasDetail.ConvertNULL();

                                    putawayRuleParasDetailList.Add(putawayRuleParasDetail);
                                }

                                parameterValue++;
                            }

                            _unitofWork.DataContext.putaway_rule_paras_detail.AddRange(putawayRuleParasDetailList);
                        }
                    }
                    else
                    {
                        //根据上架策略生成详情
                        var putawayStrategyID = putawayRuleDetailEditDTO.PUTAWAY_STRATEGY_ID;
                        // With no strategy value, parameter rows are copied from every detail line
                        // of the chosen putaway strategy, and an empty result adds nothing. This
                        // fallback exists only in the insert branch and only when the string
                        // itself is null or empty, not when it parses to an empty list.
                        var listputawayStrategyDetail = _crud.GetByQuery<putaway_strategy_detail>(q => q.PUTAWAY_STRATEGY_ID == putawayStrategyID);

                        var putawayRuleParasDetailList = new List<putaway_rule_paras_detail>();

                        if (listputawayStrategyDetail.Count > 0)
                        {

                            foreach (putaway_strategy_detail data in listputawayStrategyDetail)
                            {
                                // Each copy keeps the strategy line's own LINE_ID instead of the
                                // sortId-based numbering used for JSON entries, and it links to
                                // this detail line through PTD_LINE_ID.
                                var putawayRuleParasDetail = new putaway_rule_paras_detail
                                {
                                    PUTAWAY_RULE_ID = putawayRuleDetailEditDTO.PUTAWAY_RULE_ID,
                                    LINE_ID = data.LINE_ID,
                                    PTD_LINE_ID = putawayRuleDetailEditDTO.LINE_ID, //采用规则的行号
                                    OPERATOR = data.OPERATOR,
                                    PARAMETER = "@PARAMETER1",
                                    TABLE_FIELD = data.TABLE_FIELD,
                                    VALUE_FIELD = data.VALUE_FIELD,
                                    VALUE_FIELD_NAME = data.VALUE_FIELD_NAME,
                                    VALUE_TABLE = data.VALUE_TABLE
                                };
                                putawayRuleParasDetailList.Add(putawayRuleParasDetail);

                            }
                            // Staged in the context like the JSON-built rows and written by the
                            // same single commit.
                            _unitofWork.DataContext.putaway_rule_paras_detail.AddRange(putawayRuleParasDetailList);
                        }

                    }


                    //加入上架定单限制明细
                    if (!string.IsNullOrEmpty(putawayRuleDetailEditDTO.OrderContraintValue))
                    {
                        // Unlike the update branch, no delete comes before these inserts; the JSON
                        // is handled the same way, with SEQ_NO counting from 1.
                        var list = putawayRuleDetailEditDTO.OrderContraintValue.JsonDeserializeObject<List<ConstraintSetValue>>();
                        if (list != null && list.Count > 0)
                        {
                            var putawayRuleOrderFilterList = new List<putaway_rule_order_filter>();

                            //parameter = 1
                            decimal parameterValue = 1;
                            foreach (var data in list)
                            {

                                var putawayRuleOrderFilter = new putaway_rule_order_filter();

                                putawayRuleOrderFilter.WH_ID = putawayRuleDetailEditDTO.WH_ID;
                                putawayRuleOrderFilter.GUID = Guid.NewGuid().ToString("N").ToUpper();
                                putawayRuleOrderFilter.PUTAWAY_RULE_ID = putawayRuleDetailEditDTO.PUTAWAY_RULE_ID;
                                putawayRuleOrderFilter.LINE_ID = putawayRuleDetailEditDTO.LINE_ID;
                                putawayRuleOrderFilter.SEQ_NO = parameterValue;


                                putawayRuleOrderFilter.OPERATOR = data.op;

                                // Same RECEIPT table name as in the update branch.
                                putawayRuleOrderFilter.FILTER_TABLE = FilterDataBaseTableType.RECEIPT.ToString();

                            putawayRuleOrderFilter.FILTER_FIELD = data.filedValue;
                            putawayRuleOrderFilter.GROUP = data.group;
                                putawayRuleOrderFilter.LOGIC = data.logic;
                                putawayRuleOrderFilter.FILTER_VALUE = data.val;

                                AutoFillModelData(putawayRuleOrderFilter);
                                putawayRuleOrderFilter.ConvertNULL();

                                putawayRuleOrderFilterList.Add(putawayRuleOrderFilter);

                                parameterValue++;

                            }

                            _unitofWork.DataContext.putaway_rule_order_filter.AddRange(putawayRuleOrderFilterList);
                        }
                    }

                    //加入上架收货限制明细
                    if (!string.IsNullOrEmpty(putawayRuleDetailEditDTO.ReceivingContraintValue))
                    {
                        // Receiving filters for a new line, numbered from 1 in JSON order.
                        var list = putawayRuleDetailEditDTO.ReceivingContraintValue.JsonDeserializeObject<List<ConstraintSetValue>>();
                        if (list != null && list.Count > 0)
                        {
                            var putawayRuleReceivingFilterList = new List<putaway_rule_receiving_filter>();

                            //parameter = 1
                            decimal parameterValue = 1;
                            foreach (var data in list)
                            {

                                var putawayRuleReceivingFilter = new putaway_rule_receiving_filter();

                                putawayRuleReceivingFilter.WH_ID = putawayRuleDetailEditDTO.WH_ID;
                                putawayRuleReceivingFilter.GUID = Guid.NewGuid().ToString("N").ToUpper();
                                putawayRuleReceivingFilter.PUTAWAY_RULE_ID = putawayRuleDetailEditDTO.PUTAWAY_RULE_ID;
                                putawayRuleReceivingFilter.LINE_ID = putawayRuleDetailEditDTO.LINE_ID;
                                putawayRuleReceivingFilter.SEQ_NO = parameterValue;


                                putawayRuleReceivingFilter.OPERATOR = data.op;

                                putawayRuleReceivingFilter.FILTER_TABLE = FilterDataBaseTableType.RECEIPT_DETAIL_HISTORY.ToString();

                               putawayRuleReceivingFilter.FILTER_FIELD = data.filedValue;
                            putawayRuleReceivingFilter.GROUP = data.group;
                                putawayRuleReceivingFilter.LOGIC = data.logic;
                                putawayRuleReceivingFilter.FILTER_VALUE = data.val;

                                AutoFillModelData(putawayRuleReceivingFilter);
                                putawayRuleReceivingFilter.ConvertNULL();

                                putawayRuleReceivingFilterList.Add(putawayRuleReceivingFilter);

                                parameterValue++;

                            }

                            _unitofWork.DataContext.putaway_rule_receiving_filter.AddRange(putawayRuleReceivingFilterList);
                        }
                    }

                    //加入上架SKU限制明细
                    if (!string.IsNullOrEmpty(putawayRuleDetailEditDTO.SkuContraintValue))
                    {
                        // SKU filters for a new line, numbered from 1 in JSON order.
                        var list = putawayRuleDetailEditDTO.SkuContraintValue.JsonDeserializeObject<List<ConstraintSetValue>>();
                        if (list != null && list.Count > 0)
                        {
                            var putawayRuleSkuFilterList = new List<putaway_rule_sku_filter>();

                            //parameter = 1
                            decimal parameterValue = 1;
                            foreach (var data in list)
                            {

                                var putawayRuleSkuFilter = new putaway_rule_sku_filter();

                                putawayRuleSkuFilter.WH_ID = putawayRuleDetailEditDTO.WH_ID;
                                putawayRuleSkuFilter.GUID = Guid.NewGuid().ToString("N").ToUpper();
                                putawayRuleSkuFilter.PUTAWAY_RULE_ID = putawayRuleDetailEditDTO.PUTAWAY_RULE_ID;
                                putawayRuleSkuFilter.LINE_ID = putawayRuleDetailEditDTO.LINE_ID;
                                putawayRuleSkuFilter.SEQ_NO = parameterValue;


                                putawayRuleSkuFilter.OPERATOR = data.op;

                                putawayRuleSkuFilter.FILTER_TABLE = FilterDataBaseTableType.SKU.ToString();

                               putawayRuleSkuFilter.FILTER_FIELD = data.filedValue;
                            putawayRuleSkuFilter.GROUP = data.group;
                                putawayRuleSkuFilter.LOGIC = data.logic;
                                putawayRuleSkuFilter.FILTER_VALUE = data.val;

                                AutoFillModelData(putawayRuleSkuFilter);
                                putawayRuleSkuFilter.ConvertNULL();

                                putawayRuleSkuFilterList.Add(putawayRuleSkuFilter);

                                parameterValue++;

                            }

                            _unitofWork.DataContext.putaway_rule_sku_filter.AddRange(putawayRuleSkuFilterList);
                        }
                    }
                }



                // One commit for the header update or insert and all staged child rows; any
                // exception thrown from here or earlier lands in the catch below.
                _unitofWork.Commit();






                // WH_ID is left empty in the result, while DATA_ID and DATA_LINE_ID identify the
                // saved line by rule ID and line number as text.
                returnList.Add(new SyncResult { WH_ID = "", DATA_ID = putawayRuleDetailEditDTO.PUTAWAY_RULE_ID, DATA_LINE_ID = putawayRuleDetailEditDTO.LINE_ID.ToString(), IS_OK = "Y", ERROR_MSG = "" });

            }
            catch (Exception e)
            {
                // Because of the throw on the next line, this failure entry never leaves the
                // method; callers get a BusinessException carrying the original exception's
                // message instead.
                returnList.Add(new SyncResult { WH_ID = "", DATA_ID = putawayRuleDetailEditDTO.PUTAWAY_RULE_ID, DATA_LINE_ID = putawayRuleDetailEditDTO.LINE_ID.ToString(), IS_OK = "N", ERROR_MSG = $@"{Quantum.FrameWorkCore.WebUI.C.R("Outbound_000250")}:{e.Message}" });
                throw new BusinessException(e.Message);
            }


            return returnList;
        }

        /// <summary>
        /// 保存上架规则
        /// </summary>
        /// <returns></returns>
        public bool SavePutawayRule(PutawayRuleEditDTO PutawayRuleDto)
	    {
	        // Saves the header keyed by PUTAWAY_RULE_ID only; detail lines and their child rows
	        // are written separately through SavePutawayRuleDetail.
	        _baseDataEx.SaveModel<putaway_rule, PutawayRuleEditDTO>(PutawayRuleDto, PutawayRuleDto.PUTAWAY_RULE_ID);
	        return true;
	    }


        /// <summary>
        /// 分页查询上架规则详情
        /// SCM.WMS7.Service.IService.IPutawayRuleService
        /// </summary>
        /// <returns></returns>
        public List<PutawayRuleDetailQueryDTO> GetPutawayRuleDetailQueryDTOByParam(SearchParameters seachParameters)
        {
            // Paged search over detail lines, with filtering, sorting and paging all taken from
            // the SearchParameters.
            return _baseDataEx.GetQueryModeList<putaway_rule_detail, PutawayRuleDetailQueryDTO>(seachParameters);
        }


        /// <summary>
        /// 获取修改的上架规则详情
        /// SCM.WMS7.Service.IService.IPutawayRuleService
        /// </summary>
        /// <returns></returns>
        public PutawayRuleDetailEditDTO GetPutawayRuleDetailEditDTOById(PutawayRuleDetailQueryDTO putawayRuleDetailQueryDTO)
        {
            // Key order is rule ID then LINE_ID, the same pair SavePutawayRuleDetail uses to
            // choose between update and insert.
            return _baseDataEx.GetEditModel<putaway_rule_detail, PutawayRuleDetailEditDTO>(putawayRuleDetailQueryDTO.PUTAWAY_RULE_ID, putawayRuleDetailQueryDTO.LINE_ID);
        }

        
        /// <summary>
        /// 分页查询上架参数仓位
        /// </summary>
        /// <returns></returns>
        public List<PutawayRuleParasDetailQueryDTO> GetPutawayRuleParasDetailQueryDTOParam(SearchParameters seachParameters)
        {
            // Paged search over the parameter rows that SavePutawayRuleDetail builds from JSON or
            // copies from a strategy.
            return _baseDataEx.GetQueryModeList<putaway_rule_paras_detail, PutawayRuleParasDetailQueryDTO>(seachParameters);
        }


	    /// <summary>
	    /// 分页查询规定限制仓定单
	    /// </summary>
	    /// <returns></returns>
        public List<PutawayRuleOrderFilterQueryDTO> GetPutawayRuleOrderFilterQueryDTOByParam(SearchParameters seachParameters)
	    {
            // Paged search over the table SavePutawayRuleDetail fills from OrderContraintValue.
            return _baseDataEx.GetQueryModeList<putaway_rule_order_filter, PutawayRuleOrderFilterQueryDTO>(seachParameters);
	    }

	    /// <summary>
	    /// 分页查询规定限制仓收货
	    /// </summary>
	    /// <returns></returns>
        public List<PutawayRuleReceivingFilterQueryDTO> GetPutawayRuleReceivingFilterQueryDTOByParam(SearchParameters seachParameters)
	    {
            // Paged search over the table filled from ReceivingContraintValue.
            return _baseDataEx.GetQueryModeList<putaway_rule_receiving_filter, PutawayRuleReceivingFilterQueryDTO>(seachParameters);
	    }

	    /// <summary>
	    /// 分页查询规定限制仓Sku
	    /// </summary>
	    /// <returns></returns>
        public List<PutawayRuleSkuFilterQueryDTO> GetPutawayRuleSkuFilterQueryDTOByParam(SearchParameters seachParameters)
        {
            // Paged search over the table filled from SkuContraintValue.
            return _baseDataEx.GetQueryModeList<putaway_rule_sku_filter, PutawayRuleSkuFilterQueryDTO>(seachParameters);
        }
    }
}
