/*
 * Stores and reads batch-edit rules, their detail lines and their filter rows through the CRUD and
 * base-data helpers. It also registers a custom button for each rule with the configuration
 * service. Creating or editing a rule runs a fixed chain of private steps that share the fields
 * rule, ruleId, batchEditModel and udfbutton: the model is loaded, the rule is loaded and checked,
 * the existing button is looked up, and then the button and the rule are saved. Separately, stored
 * filter rows are turned into an SQL WHERE suffix, which narrows a set of selected keys to the
 * ones that match a rule.
 */
using Autofac;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Exceptions;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Encrypt;
using Quantum.FrameWorkCore.Encrypt.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.Configration.DO;
using SCM.Configration.DTO.Udf;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// Per-call state lives in instance fields, so an instance keeps whatever the last create or
    /// edit call loaded. The parameterless GetDTOName reads that state.
    /// </summary>
    public class BatchEditRuleService : BaseService, IBatchEditRuleService
    {
        /// <summary>
        /// 过滤字段名格式(列名或 别名.列名)
        /// </summary>
        private static readonly Regex FilterFieldPattern = new Regex(@"^[A-Za-z_][A-Za-z0-9_$#]*(\.[A-Za-z_][A-Za-z0-9_$#]*)?$", RegexOptions.Compiled);
        /// <summary>
        /// 数据库原子操作
        /// </summary>
        private BaseDataServiceEx _baseDataEx;

        /// <summary>
        /// 增删改
        /// </summary>
        private CrudRepositoryBase _crud;

        /// <summary>
        /// 事务
        /// </summary>
        private UnitOfWork<scmwmsContext> _unitofWork;

        /// <summary>
        /// 上下文
        /// </summary>
        private Quantum.Framework.IWmsWorkContext _unity;

        /// <summary>
        /// Loaded by Init and null when no row has the RULE_ID. CheckAleadyExist requires null on
        /// create, and CheckExist forbids it on edit.
        /// </summary>
        private batch_edit_rule rule;
        /// <summary>
        /// Set by InitEditModeSetting from MODEL_ID. InitUdfButton, GenerateUdfButton and the
        /// parameterless GetDTOName all read it, so it must be loaded first.
        /// </summary>
        private BatchEditModelEditDTO batchEditModel;
        /// <summary>
        /// Existing button found by InitUdfButton. Null leads SaveUdfButton to ADD, and a value
        /// leads it to EDIT.
        /// </summary>
        private UdfButtonEditDTO udfbutton;

        private Dictionary<BatchEditType, UdfButtonSetting> udfButtonSettings;

        /// <summary>
        /// Built on first read by InitUdfButtonSettings. Later reads reuse the same setting
        /// objects, which the URL delegates capture.
        /// </summary>
        private Dictionary<BatchEditType, UdfButtonSetting> UdfButtonSettings
        {
            get
            {
                if (udfButtonSettings == null)
                {
                    InitUdfButtonSettings();
                }
                return udfButtonSettings;
            }
        }

        /// <summary>
        /// Kept only for the not-found message in CheckExist.
        /// </summary>
        private string ruleId;

        /// <summary>
        /// GetUdfButtonSetting maps IS_DIRECT_UDPATE "Y" to Direct and every other value, null
        /// included, to Indirect.
        /// </summary>
        enum BatchEditType
        {
            Direct = 0,
            Indirect = 1
        }

        /// <summary>
        /// 构造function
        /// </summary>
        /// <param name="baseDataEx"></param>
        /// <param name="crud"></param>
        /// <param name="unitofWork"></param>
        /// <param name="unity"></param>
        public BatchEditRuleService(BaseDataServiceEx baseDataEx, CrudRepositoryBase crud, UnitOfWork<scmwmsContext> unitofWork, Quantum.Framework.IWmsWorkContext unity)
        {
            _baseDataEx = baseDataEx;
            _crud = crud;
            _unitofWork = unitofWork;
            _unity = unity;
        }

        public void AutoFillModelData<T>(T oraModel)
        {
            // Runs the common fill first with flags (false, true), then the base class fill on the
            // same object.
            CommonMethod.AutoFillModelData(oraModel, _unity, false, true);
            base.AutoFillModelData(oraModel);
        }

        /// <summary>
        /// 根据批量编辑规则Id删除批量编辑
        /// </summary>
        /// <param name="ruleid"></param>
        /// <returns></returns>
        public bool DeleteBatchEditRuleById(string ruleid)
        {
            // Filters and detail lines go before the rule header they belong to, and a single
            // Commit follows all three deletes.
            _crud.Delete<batch_edit_rule_filter>(d => d.RULE_ID == ruleid);
            _crud.Delete<batch_edit_rule_detail>(d => d.RULE_ID == ruleid);
            _crud.Delete<batch_edit_rule>(d => d.RULE_ID == ruleid);
            _unitofWork.Commit();
            // Only the rule and detail caches are cleared here.
            CacheMethod.ClearCache<batch_edit_rule>();
            CacheMethod.ClearCache<batch_edit_rule_detail>();
            return true;
        }

        /// <summary>
        /// 根据批量编辑规则Id和行号删除批量编辑
        /// </summary>
        /// <param name="ruleid"></param>
        /// <returns></returns>
        public bool DeleteBatchEditRuleDetail(string ruleid, decimal ruleLineId)
        {
            // Removes one detail row by its key of rule id plus line number, then commits at once.
            _baseDataEx.Delete<batch_edit_rule_detail>(ruleid, ruleLineId);
            _unitofWork.Commit();
            return true;
        }

        /// <summary>
        /// 根据批量编辑规则Id删除过滤条件
        /// </summary>
        /// <param name="ruleid"></param>
        /// <returns></returns>
        public bool DeleteBatchEditRuleFilter(string ruleid)
        {
            // Removes every filter row of the rule, not a single line.
            _baseDataEx.Delete<batch_edit_rule_filter>(x => x.RULE_ID == ruleid);
            _unitofWork.Commit();
            return true;
        }

        /// <summary>
        /// 根据param获取批量编辑字段
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<BatchEditFieldQueryDTO> GetBatchEditFieldQueryDTOByParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<batch_edit_field, BatchEditFieldQueryDTO>(seachParameters);
        }

        /// <summary>
        /// 根据id获取批量编辑字段
        /// </summary>
        /// <param name="gid"></param>
        /// <returns></returns>
        public BatchEditFieldQueryDTO GetBatchEditFieldQueryDTOById(string gid)
        {
            return _baseDataEx.GetEditModel<batch_edit_field, BatchEditFieldQueryDTO>(gid);
        }

        /// <summary>
        /// 根据查询条件获取字段规则
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        public BatchEditRuleDetailEditDTO GetBatchEditRuleDetailEditDTOById(BatchEditRuleDetailQueryDTO query)
        {
            // Detail rows are keyed by RULE_ID plus RULE_LINE_ID, so both query fields must be
            // set.
            return _baseDataEx.GetEditModel<batch_edit_rule_detail, BatchEditRuleDetailEditDTO>(query.RULE_ID, query.RULE_LINE_ID);
        }

        /// <summary>
        /// 根据查询条件获取过滤条件
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        public BatchEditRuleFilterEditDTO GetBatchEditRuleFilterEditDTOById(BatchEditRuleFilterQueryDTO query)
        {
            // Filter rows are keyed by RULE_ID plus FILTER_LINE_ID.
            return _baseDataEx.GetEditModel<batch_edit_rule_filter, BatchEditRuleFilterEditDTO>(query.RULE_ID, query.FILTER_LINE_ID);
        }

        /// <summary>
        /// 根据param获取字段规则
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<BatchEditRuleDetailQueryDTO> GetBatchEditRuleDetailQueryDTOParam(SearchParameters seachParameters, bool displayReferenceText = true)
        {
            var list = _baseDataEx.GetQueryModeList<batch_edit_rule_detail, BatchEditRuleDetailQueryDTO>(seachParameters);

            // GenerateDefaultVal passes false so it gets the stored codes rather than display
            // text.
            if (displayReferenceText)
            {
                foreach (var item in list)
                {
                    if (!string.IsNullOrEmpty(item.REFERENCE_CODE))
                    {
                        // The code dictionary is fetched once per row, so rows that share a
                        // REFERENCE_CODE repeat the lookup.
                        Dictionary<string, string> dict = CommonMethod.GetSysCodeDictonary(item.REFERENCE_CODE, _unity);
                        // The stored code is replaced only when the dictionary holds it. A null or
                        // unknown default is left exactly as stored.
                        if (item.REFERENCE_DEFAULT != null && dict.ContainsKey(item.REFERENCE_DEFAULT))
                        {
                            item.REFERENCE_DEFAULT = dict[item.REFERENCE_DEFAULT];
                        }
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// 根据找到dto
        /// </summary>
        /// <param name="ruleid"></param>
        /// <returns></returns>
        public BatchEditRuleEditDTO GetBatchEditRuleEditDTOById(string ruleid)
        {
            return _baseDataEx.GetEditModel<batch_edit_rule, BatchEditRuleEditDTO>(ruleid);
        }

        /// <summary>
        /// 获取按钮配置
        /// </summary>
        /// <param name="rule"></param>
        /// <returns></returns>
        private UdfButtonSetting GetUdfButtonSetting(BatchEditRuleEditDTO rule)
        {
            // Only the exact string "Y" selects Direct; "y", "N" or null all give Indirect.
            BatchEditType type = rule.IS_DIRECT_UDPATE == "Y" ? BatchEditType.Direct : BatchEditType.Indirect;
            // InitUdfButtonSettings always adds both keys, so this lookup cannot miss.
            return UdfButtonSettings[type];
        }

        /// <summary>
        /// 获取按钮
        /// </summary>
        /// <param name="ruleDTO"></param>
        /// <returns></returns>
        public UdfButtonEditDTO GenerateUdfButton(BatchEditRuleEditDTO ruleDTO)
        {
            var user = UserContext.GetLoginUser();
            var setting = GetUdfButtonSetting(ruleDTO);

            // For a direct rule R1 the URL becomes
            // "/SCM.WMS7.WebUI/Customization/ExecutBatchEditData/{ids}?ruleid=R1", with {ids} kept
            // as literal text.
            return new UdfButtonEditDTO()
            {
                TypeName = batchEditModel.TYPE_NAME,
                DisplayName = ruleDTO.BUTTON_NAME,
                ButtonName = ruleDTO.BUTTON_ID,
                SYS_ID = "WMS",
                TTID = user.TTID,
                URL = setting.GenerateUrlFunc.Invoke(new Dictionary<string, string>() { { "ruleid", ruleDTO.RULE_ID } }),
                InvokeTypeSc = setting.InvokeType
            };
        }

        /// <summary>
        /// 根据param获取批量编辑规则
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<BatchEditRuleQueryDTO> GetBatchEditRuleQueryDTOByParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<batch_edit_rule, BatchEditRuleQueryDTO>(seachParameters);
        }

        /// <summary>
        /// 根据param获取过滤条件
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<BatchEditRuleFilterQueryDTO> GetBatchEditRuleFilterQueryDTOParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<batch_edit_rule_filter, BatchEditRuleFilterQueryDTO>(seachParameters);
        }

        /// <summary>
        /// 保存批量编辑规则
        /// </summary>
        /// <param name="batchEditRuleDto"></param>
        /// <returns></returns>
        public bool SaveBatchEditRule(BatchEditRuleEditDTO batchEditRuleDto)
        {
            // Always returns true, so any failure reaches the caller only as an exception from
            // SaveModel.
            _baseDataEx.SaveModel<batch_edit_rule, BatchEditRuleEditDTO>(batchEditRuleDto, batchEditRuleDto.RULE_ID);
            return true;
        }

        /// <summary>
        /// 新建批量编辑[backend]
        /// </summary>
        /// <param name="batchEditRuleDto"></param>
        /// <returns></returns>
        public bool CreateBatchEditRule(BatchEditRuleEditDTO batchEditRuleDto)
        {
            // The order is required. The model must load before CheckEditModeExists and before
            // InitUdfButton reads its TYPE_NAME, and both the rule and the button must be absent
            // before anything is written.
            CheckRequired(batchEditRuleDto);
            InitEditModeSetting(batchEditRuleDto.MODEL_ID);
            Init(batchEditRuleDto.RULE_ID);
            CheckEditModeExists();
            CheckAleadyExist();
            InitUdfButton(batchEditRuleDto);
            CheckAleadyExistUdfButton(batchEditRuleDto);
            // The button is written before the rule row, so if saving the rule throws, the button
            // is already stored.
            SaveUdfButton(batchEditRuleDto);
            SaveBatchEditRule(batchEditRuleDto);
            return true;
        }

        /// <summary>
        /// 保存批量编辑[backend]
        /// </summary>
        /// <param name="batchEditRuleDto"></param>
        /// <returns></returns>
        public bool EditBatchEditRule(BatchEditRuleEditDTO batchEditRuleDto)
        {
            // This is the same chain as create, with three differences: the rule must exist, its
            // MODEL_ID may not change, and an existing button is rewritten only when its settings
            // differ.
            CheckRequired(batchEditRuleDto);
            InitEditModeSetting(batchEditRuleDto.MODEL_ID);
            Init(batchEditRuleDto.RULE_ID);
            CheckEditModeExists();
            CheckExist();
            // Reads the rule loaded by Init. CheckExist must run before it, or rule would be null
            // here.
            CheckModelChanged(batchEditRuleDto);
            InitUdfButton(batchEditRuleDto);
            SaveUdfButton(batchEditRuleDto);
            SaveBatchEditRule(batchEditRuleDto);
            return true;
        }

        private void CheckModelChanged(BatchEditRuleEditDTO batchEditRuleDto)
        {
            // Plain string comparison, so "M1" against "m1" counts as a change and throws.
            if (batchEditRuleDto.MODEL_ID != rule.MODEL_ID)
            {
                throw new BusinessException(string.Format(C.R("{0}不能修改"), C.R("MODEL_ID")));
            }
        }

        private void SaveUdfButton(BatchEditRuleEditDTO batchEditRuleDto)
        {
            string operationType = udfbutton == null ? "ADD" : "EDIT";
            // An existing button is kept unless its invoke type or base URL differs. Switching
            // IS_DIRECT_UDPATE therefore rewrites it, but changing BUTTON_NAME alone does not.
            if (udfbutton != null && !IsUdfButtonChanged(batchEditRuleDto))
            {
                return;
            }

            var buttonToSave = GenerateUdfButton(batchEditRuleDto);
            SCMConfigrationClinet.GetInstance().SaveUdfButton(buttonToSave, operationType);
        }

        private void Init(string ruleId)
        {
            // The id is stored for CheckExist's message, and the row that is read may be null.
            this.ruleId = ruleId;
            rule = _crud.Get<batch_edit_rule>(n => n.RULE_ID == ruleId, false);
        }

        private void InitEditModeSetting(string modelId)
        {
            // Null when no model has this id; CheckEditModeExists turns that into an error.
            batchEditModel = GetBatchEditModelQueryDTOById(modelId);
        }

        private void InitUdfButton(BatchEditRuleEditDTO rule)
        {
            var login_user_info = UserContext.GetLoginUser();
            // Looks up by button id, model TYPE_NAME and the user's TTID, in that order. A null
            // result means no such button exists.
            udfbutton = SCMConfigrationClinet.GetInstance().GetUdfButtonEditDto(new object[] { rule.BUTTON_ID, batchEditModel.TYPE_NAME, login_user_info.TTID });
        }

        private void CheckEditModeExists()
        {
            // Every later step reads batchEditModel, so this check must follow
            // InitEditModeSetting.
            if (batchEditModel == null)
            {
                throw new BusinessException(C.R("BatchEditRuleController_000071"));
            }
        }

        private void CheckRequired(BatchEditRuleEditDTO rule)
        {
            // MODEL_ID is required at this point because the model lookup depends on it.
            if (string.IsNullOrEmpty(rule.MODEL_ID))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("MODEL_ID")));
            }
        }

        private void CheckExist()
        {
            if (rule == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("RULE_ID"), ruleId));
            }
        }

        private void CheckAleadyExist()
        {
            if (rule != null)
            {
                throw new BusinessException(C.R("BatchEditRuleController_000076"));
            }
        }

        private void CheckAleadyExistUdfButton(BatchEditRuleEditDTO batchEditRuleDto)
        {
            // On create, an existing button with the same id, type name and TTID blocks the rule.
            if (udfbutton != null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]已存在"), C.R("BUTTON_ID"), batchEditRuleDto.BUTTON_ID));
            }
        }

        private bool IsUdfButtonChanged(BatchEditRuleEditDTO rule)
        {
            // SaveUdfButton already treats a null button as ADD, so null here just returns false.
            if (udfbutton != null)
            {
                UdfButtonSetting setting = GetUdfButtonSetting(rule);
                // Switching a rule between direct and indirect flips the invoke type between Api
                // and Link.
                if (udfbutton.InvokeTypeSc != setting.InvokeType)
                {
                    return true;
                }
                // The stored URL carries a placeholder and a query string, so only its prefix is
                // compared. For example, ".../BatchEditData?ids={ids}&ruleid=R1" starts with the
                // Link base URL and counts as unchanged.
                if (!udfbutton.URL.StartsWith(setting.BaseUrl))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 保存批量编辑规则子项
        /// </summary>
        /// <param name="detailDto"></param>
        /// <returns></returns>
        public bool SaveBatchEditRuleDetail(BatchEditRuleDetailEditDTO detailDto)
        {
            // Turns off automatic change detection on the shared context. Nothing here turns it
            // back on.
            _unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            // Looks up by RULE_ID and RULE_LINE_ID to choose between update and insert.
            var detail = _crud.GetByID<batch_edit_rule_detail>(detailDto.RULE_ID, detailDto.RULE_LINE_ID);
            if (detail != null)
            {
                WmsAutoMapper.Mapper.Map(detailDto, detail);
                // Both branches fill with flags (true, false), unlike AutoFillModelData above,
                // which passes (false, true).
                CommonMethod.AutoFillModelData(detail, _unity, true, false);
                _crud.Update(detail);
            }
            else
            {
                detail = new batch_edit_rule_detail();
                WmsAutoMapper.Mapper.Map(detailDto, detail);
                CommonMethod.AutoFillModelData(detail, _unity, true, false);
                _crud.Insert(detail);
            }
            _unitofWork.Commit();

            // Clears only the detail cache.
            CacheMethod.ClearCache<batch_edit_rule_detail>();
            return true;
        }

        /// <summary>
        /// 保存批量编辑过滤条件
        /// </summary>
        /// <param name="batchEditRuleFilterQueryDTO"></param>
        /// <returns></returns>
        public void SaveBatchEditRuleFilter(BatchEditRuleFilterQueryDTO batchEditRuleFilterQueryDTO)
        {
            // Filter rows are saved by GUID, not by RULE_ID plus FILTER_LINE_ID.
            _baseDataEx.SaveModel<batch_edit_rule_filter, BatchEditRuleFilterQueryDTO>(batchEditRuleFilterQueryDTO, batchEditRuleFilterQueryDTO.GUID);
        }

        /// <summary>
        /// 根据Id获取批量编辑
        /// </summary>
        /// <param name="modelid"></param>
        /// <returns></returns>
        public BatchEditModelEditDTO GetBatchEditModelQueryDTOById(string modelid)
        {
            return _baseDataEx.GetEditModel<batch_edit_model, BatchEditModelEditDTO>(modelid);
        }

        /// <summary>
        /// 根据param获取批量编辑
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<BatchEditModelQueryDTO> GetBatchEditModelQueryDTOParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<batch_edit_model, BatchEditModelQueryDTO>(seachParameters);
        }

        /// <summary>
        /// 根据Id获取ID的集合
        /// </summary>
        /// <param name="filterList">过滤条件</param>
        /// <param name="batchModel">批量编辑</param>
        /// <param name="ids">被选中的行id,多个id逗号间隔</param>
        /// <returns></returns>
        public List<string> GetListCondition(List<BatchEditRuleFilterQueryDTO> filterList, BatchEditModelEditDTO batchModel, string ids)
        {
            // A non-empty result means PR_REMARK names a second table that the filters are tested
            // against.
            var filterTableSetting = GetFilterTableSetting(batchModel);


            List<string> result;
            // Produces " AND (...)", or an empty string when there are no filters.
            string where = RenRuleWhere(filterList, _unitofWork.DataContext.Database);
            string tableName = batchModel.TABLE_NAME;
            string pk = batchModel.TABLE_PRIMARY_KEY;
            // Doubles quotes and then quotes each id, so "A1,B'2" becomes "'A1','B''2'". An empty
            // ids string gives the single literal ''.
            string sqlIds = "'" + EscapeSql(ids).Replace(",", "','") + "'";
            //2行为表的处理方式 根据批量编辑模型的PR_REMARK字段来处理
            //{"Filter":[{"Table":"","PrimaryKey":""},{"Table":"","PrimaryKey":""}]}
            if (filterTableSetting != null && filterTableSetting.Count > 0)
            {
                // The filters run on the filter table (only its first entry is used), limited to
                // the selected keys. Keys that pass are then read back from the main table.
                var sql = $"select {pk} from {tableName} where {pk} IN (SELECT {pk} FROM {filterTableSetting[0].Table} WHERE {pk} IN ({sqlIds}) {where})";
                result = _crud.SqlQuery(sql);
            }
            else
            {
                // Without a filter table, the filters apply straight to the main table.
                var sql = $"select {pk} from {tableName} where {pk} in({sqlIds}) {where}";
                result = _crud.SqlQuery(sql);
            }
            return result;
        }

        /// <summary>
        /// 支持联合主键获取主键集合
        /// </summary>
        /// <param name="filterList"></param>
        /// <param name="batchModel"></param>
        /// <param name="unionPrimaryKeys"></param>
        /// <param name="SplitStr"></param>
        /// <returns></returns>
        public List<string> GetListConditionWithUnionPrimaryKeys(List<BatchEditRuleFilterQueryDTO> filterList, BatchEditModelEditDTO batchModel, string unionPrimaryKeys,string SplitStr = "|^|")
        {
            List<string> result = new List<string>();
            var tableName = batchModel.TABLE_NAME;
            var pk = batchModel.TABLE_PRIMARY_KEY;
            var filterTableSetting = GetFilterTableSetting(batchModel);
            var where = RenRuleWhere(filterList, _unitofWork.DataContext.Database);

            // With a filter table, each entry is outer|^|inner and the filters test the outer key.
            // Without one, each entry is a full composite key that is matched as a tuple.
            if (filterTableSetting != null && filterTableSetting.Count > 0)
            {
                // For example, "L1|^|1,L1|^|2,L2|^|5" gives L1→[1,2] and L2→[5].
                var sPrimaryKeys = buildPrimaryKeyDictionary(unionPrimaryKeys, SplitStr);
                List<string> quoteKeys = new List<string>();
                foreach (var primaryKey in sPrimaryKeys)
                {
                    quoteKeys.Add("'" + EscapeSql(primaryKey.Key) + "'");
                }
                var filterTable = filterTableSetting[0];
                var filterTableName = filterTable.Table;
                // Uses the filter table's own PrimaryKey when it is set, and the model's key
                // otherwise.
                var mainPrimaryKey = string.IsNullOrWhiteSpace(filterTable.PrimaryKey) ? pk : filterTable.PrimaryKey;
                var sql = $"SELECT {mainPrimaryKey} FROM {filterTableName} WHERE {mainPrimaryKey} IN ({ string.Join(",", quoteKeys)}) { where}";
                var sqlResult = _crud.SqlQuery(sql);
                // Distinct prevents an outer key that comes back more than once from being
                // expanded twice.
                foreach (var mainpk in sqlResult.Distinct())
                {
                    // Each outer key that passes is expanded back into all its original pairs.
                    // With the example above and only L1 passing, the result is L1|^|1 and L1|^|2.
                    if (sPrimaryKeys.ContainsKey(mainpk))
                    {
                        foreach (var primaryKey in sPrimaryKeys.Where(p => p.Key == mainpk))
                        {
                            result.AddRange(primaryKey.Value.Select((x) =>
                            {
                                return primaryKey.Key + SplitStr + x;
                            }));
                        }
                    }
                }
            }
            else
            {
                Func<IEnumerable<string>, string> buildQueryWhere = unionPrimaryKeyValues => {
                    // Builds a tuple IN list. With pk "A,B" and entries "x|^|1,y|^|2" this gives
                    // "(A,B) in (('x','1'),('y','2'))". Each entry must split into as many parts
                    // as pk has columns.
                    return $"({pk}) in ({string.Join(",", unionPrimaryKeyValues.Select(x=>$"({string.Join(",", x.Split(SplitStr).Select(i => $"'{EscapeSql(i)}'"))})"))})"; };

                Func<dynamic, string> buildUnionprimaryKeyString = unionPrimaryKeyValue =>
                {
                    IDictionary<string, dynamic> dict = unionPrimaryKeyValue;
                    // Rejoins the returned column values with the separator, so results take the
                    // same form as the input entries.
                    return string.Join(SplitStr, dict.Values.Select(x=>x)) ??"";
                };
                // Empty pieces between commas are dropped before the clause is built.
                string keys = buildQueryWhere(unionPrimaryKeys.Split(",", StringSplitOptions.RemoveEmptyEntries));
                var sql = $"SELECT {pk} FROM {tableName} WHERE {keys} {where}";
                _crud.SqlQuery<dynamic>(sql).ForEach(x => result.Add(buildUnionprimaryKeyString(x)));
            }
            return result;
        }

        /// <summary>
        /// 获取装货单明细
        /// </summary>
        /// <param name="filterList"></param>
        /// <param name="batchModel"></param>
        /// <param name="primaryKeys">格式为主键+|^|+子项主键</param>
        /// <returns>不然明细字段批改时不知道哪个是哪个问题</returns>
        public List<string> GetListConditionForLoadOrderDetail(List<BatchEditRuleFilterQueryDTO> filterList, BatchEditModelEditDTO batchModel, string primaryKeys)
        {
            List<string> result = new List<string>();
            // Entries are loadId|^|detailKey pairs, always with the fixed separator.
            var sPrimaryKeys = buildPrimaryKeyDictionary(primaryKeys, "|^|");
            var where = RenRuleWhere(filterList, _unitofWork.DataContext.Database);

            List<string> quoteKeys = new List<string>();
            foreach (var primaryKey in sPrimaryKeys)
            {
                quoteKeys.Add("'" + EscapeSql(primaryKey.Key) + "'");
            }
            // The filters always run on LOAD_ORDER by LOAD_ID, whatever table settings the model
            // has.
            var sql = $"SELECT LOAD_ID FROM LOAD_ORDER WHERE LOAD_ID IN ({ string.Join(",", quoteKeys)}) { where}";
            var sqlResult = _crud.SqlQuery(sql);
            // Each load that passes yields all of its original pairs, in the same way as the
            // filter-table branch above.
            foreach (var mainpk in sqlResult.Distinct())
            {
                if (sPrimaryKeys.ContainsKey(mainpk))
                {
                    foreach (var primaryKey in sPrimaryKeys.Where(p => p.Key == mainpk))
                    {
                        result.AddRange(primaryKey.Value.Select((x) =>
                        {
                            return primaryKey.Key + "|^|" + x;
                        }));
                    }
                }
            }

            return result;
        }
        /// <summary>
        /// 构建主键集合字典
        /// </summary>
        /// <param name="primaryKeys"></param>
        /// <param name="SplitStr"></param>
        /// <returns></returns>
        private Dictionary<string, List<string>> buildPrimaryKeyDictionary(string primaryKeys, string SplitStr = "|^|")
        {
            Dictionary<string, List<string>> sPrimaryKeys = new Dictionary<string, List<string>>();
            foreach (var pk in primaryKeys.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                // Empty pieces are removed, so an entry missing its outer or inner part leaves
                // fewer than two elements, and the indexing below throws.
                string[] mainPrimaryKey = pk.Split(SplitStr, StringSplitOptions.RemoveEmptyEntries);
                string outer = mainPrimaryKey[0];
                string inner = mainPrimaryKey[1];
                // A repeated inner key under the same outer key is kept and appears twice in the
                // output.
                if (sPrimaryKeys.ContainsKey(outer))
                {
                    sPrimaryKeys[outer].Add(inner);
                }
                else
                {
                    sPrimaryKeys[outer] = new List<string>() { inner };
                }
            }

            return sPrimaryKeys;
        }

        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string EscapeSql(string value)
        {
            // Doubling quotes keeps a value inside its SQL literal, so it's becomes it''s. Null
            // stays null.
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// 拼过滤SQL
        /// </summary>
        /// <param name="modelList">过滤条件</param>
        /// <param name="Database">数据库</param>
        /// <returns></returns>
        private string RenRuleWhere(List<BatchEditRuleFilterQueryDTO> modelList, DatabaseFacade Database)
        {
            // An empty string lets callers append the result unconditionally.
            if (modelList == null || modelList.Count == 0)
            {
                return "";
            }
            string whereRuleString = string.Empty;
            foreach (var item in modelList)
            {
                // Each filter after the first is joined by its own LOGIC, and the first filter's
                // LOGIC is never read. The conditions are chained flat, so SQL gives AND
                // precedence over OR.
                if (!string.IsNullOrEmpty(whereRuleString))
                {
                    whereRuleString += string.Format(" {0} ", GetFilterLogic(item.LOGIC));
                }
                // Field names are inserted unquoted, so they are checked against the identifier
                // pattern, while values are quote-escaped.
                string field = GetFilterField(item.FILTER_FIELD);
                string value = EscapeSql(item.FILTER_VALUE);
                // An operator other than the eight below adds no condition text for that filter.
                switch (item.OPERATOR)
                {
                    case "==":
                        // On Oracle, a field whose name contains _DATE is compared as a date, so
                        // the value must fit the to_date mask shown.
                        if (Database.IsOracle() && field.Contains("_DATE"))
                        {
                            whereRuleString += string.Format(" {0} = to_date('{1}','yyyy-mm-dd hh24:mi:ss') ", field, value);
                        }
                        else
                        {
                            whereRuleString += string.Format(" {0} = '{1}' ", field, value);
                        }
                        break;
                    case "<>":
                        if (Database.IsOracle() && field.Contains("_DATE"))
                        {
                            whereRuleString += string.Format(" {0} <> to_date('{1}','yyyy-mm-dd hh24:mi:ss') ", field, value);
                        }
                        else
                        {
                            // NULL columns count as not equal; a plain <> would leave them out.
                            whereRuleString += string.Format(" ({0} <> '{1}' OR {0} IS NULL) ", field, value);
                        }
                        break;
                    case "⊂":
                        if (Database.IsOracle() && field.Contains("_DATE"))
                        {
                            whereRuleString += string.Format(" {0} LIKE to_date('{1}','yyyy-mm-dd hh24:mi:ss') ", field, value);
                        }
                        else
                        {
                            // The value is wrapped in %, and any % or _ inside it still acts as a
                            // wildcard.
                            whereRuleString += string.Format(" {0} LIKE '%{1}%' ", field, value);
                        }
                        break;
                    case "⊄":
                        if (Database.IsOracle() && field.Contains("_DATE"))
                        {
                            whereRuleString += string.Format(" {0} NOT LIKE to_date('{1}','yyyy-mm-dd hh24:mi:ss') ", field, value);
                        }
                        else
                        {
                            // NULL columns count as not containing the value.
                            whereRuleString += string.Format(" ({0} NOT LIKE '%{1}%' OR {0} IS NULL) ", field, value);
                        }
                        break;
                    case "≥":
                        if (Database.IsOracle() && field.Contains("_DATE"))
                        {
                            whereRuleString += string.Format(" {0} >= to_date('{1}','yyyy-mm-dd hh24:mi:ss') ", field, value);
                        }
                        else
                        {
                            // Outside the Oracle date case, the column is compared with a string
                            // literal.
                            whereRuleString += string.Format(" {0} >= '{1}' ", field, value);
                        }
                        break;
                    case "≤":
                        if (Database.IsOracle() && field.Contains("_DATE"))
                        {
                            whereRuleString += string.Format(" {0} <= to_date('{1}','yyyy-mm-dd hh24:mi:ss') ", field, value);
                        }
                        else
                        {
                            whereRuleString += string.Format(" {0} <= '{1}' ", field, value);
                        }
                        break;
                    case "IN":
                        // Splits the value on commas into a quoted list, so "A,B" gives IN
                        // ('A','B').
                        whereRuleString += string.Format(" {0} IN ('{1}') ", field, string.Join("','", value.Split(",", StringSplitOptions.RemoveEmptyEntries).ToArray()));
                        break;
                    case "NOTIN":
                        whereRuleString += string.Format(" {0} NOT IN ('{1}') ", field, string.Join("','", value.Split(",", StringSplitOptions.RemoveEmptyEntries).ToArray()));
                        break;
                }
            }
            // Brackets the whole chain behind AND, so an OR inside it cannot escape the caller's
            // key condition.
            return string.IsNullOrEmpty(whereRuleString) ? "" : string.Format(" AND ({0}) ", whereRuleString);
        }

        private static string GetFilterLogic(string logic)
        {
            // Case-insensitive: "and" and "Or" are accepted and upper-cased, and anything else,
            // null included, throws.
            string upper = logic?.ToUpper();
            if (upper != "AND" && upper != "OR")
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]无效"), C.R("LOGIC"), logic));
            }
            return upper;
        }

        private static string GetFilterField(string field)
        {
            // FilterFieldPattern allows one identifier or alias.column made of letters, digits, _,
            // $ and #, not starting with a digit. "T.QTY" passes, while "QTY desc" and "a.b.c"
            // throw.
            if (string.IsNullOrEmpty(field) || !FilterFieldPattern.IsMatch(field))
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]无效"), C.R("FILTER_FIELD"), field));
            }
            return field;
        }

        /// <summary>
        /// 获取明细DTO
        /// </summary>
        /// <returns></returns>
        public string GetDTOName()
        {
            // Needs batchEditModel from an earlier create or edit call on this instance.
            return GetDTOName(batchEditModel);
        }

        /// <summary>
        /// 获取明细DTO
        /// </summary>
        /// <param name="batchModel"></param>
        /// <returns></returns>
        public string GetDTOName(BatchEditModelEditDTO batchModel)
        {
            // When PR_REMARK has a filter-table setting, its first table name is returned in place
            // of MODEL_DTO.
            if (!string.IsNullOrEmpty(batchModel.PR_REMARK))
            {
                var setting = GetFilterTableSetting(batchModel);
                if (setting != null && setting.Count > 0)
                {
                    return setting[0].Table;
                }
            }
            return batchModel.MODEL_DTO;
        }

        private List<FilterTableSetting> GetFilterTableSetting(BatchEditModelEditDTO batchModel)
        {
            if (!string.IsNullOrEmpty(batchModel.PR_REMARK))
            {
                try
                {
                    FilterSetting setting = JsonConvert.DeserializeObject<FilterSetting>(batchModel.PR_REMARK);
                    // A missing or empty Filter list also yields null.
                    if (setting.Filter != null && setting.Filter.Count > 0)
                    {
                        return setting.Filter;
                    }
                }
                catch (Exception e)
                {
                    // Malformed JSON is logged at debug level and treated as no setting, so
                    // callers use the main table.
                    LogEx.LogDebug(e.Message);
                }
            }

            return null;
        }

        private Func<Dictionary<string, string>, string> GenerateLinkUrlFunc(UdfButtonSetting udfSetting)
        {
            // With ruleid R1 this gives
            // "/SCM.WMS7.WebUI/Customization/BatchEditData?ids={ids}&ruleid=R1".
            return dicts => AppendUrl(udfSetting.BaseUrl + "?ids={ids}&", dicts);
        }

        private Func<Dictionary<string, string>, string> GenerateApiUrlFunc(UdfButtonSetting udfSetting)
        {
            // The Api form puts the {ids} placeholder in the path, and the parameters follow "?".
            return dicts => AppendUrl(udfSetting.BaseUrl + "/{ids}?", dicts);
        }

        private string AppendUrl(string url, Dictionary<string, string> dictionaries)
        {
            // Joins key=value pairs with & and no URL encoding. With no parameters, the url is
            // returned with its trailing ? or &.
            return dictionaries.Count > 0 ? $"{url}{ string.Join("&", dictionaries.Select(n => n.Key + "=" + n.Value))}" : url;
        }

        private void InitUdfButtonSettings()
        {
            // Indirect rules open a page as a Link, and direct rules call the execute endpoint as
            // an Api.
            udfButtonSettings = new Dictionary<BatchEditType, UdfButtonSetting>
            {
                {BatchEditType.Indirect, new UdfButtonSetting(){BaseUrl="/SCM.WMS7.WebUI/Customization/BatchEditData",  InvokeType = "Link"} },
                {BatchEditType.Direct, new UdfButtonSetting(){ BaseUrl ="/SCM.WMS7.WebUI/Customization/ExecutBatchEditData",  InvokeType = "Api"} }
            };

            // The delegates are attached after the dictionary exists, because each captures its
            // own setting to read BaseUrl when invoked.
            udfButtonSettings[BatchEditType.Indirect].GenerateUrlFunc = GenerateLinkUrlFunc(udfButtonSettings[BatchEditType.Indirect]);
            udfButtonSettings[BatchEditType.Direct].GenerateUrlFunc = GenerateApiUrlFunc(udfButtonSettings[BatchEditType.Direct]);
        }

        /// <summary>
        /// GenerateUrlFunc takes query parameters and returns the button URL.
        /// </summary>
        private class UdfButtonSetting
        {
            public string BaseUrl { get; set; }
            public string InvokeType { get; set; }
            public Func<Dictionary<string, string>, string> GenerateUrlFunc { get; set; }

            public string JobClass { get; set; }
            public string ProcName { get; set; }
            public string DisplayTarget { get; set; }
            public string DisplayType { get; set; }
        }

        /// <summary>
        /// Shape of the PR_REMARK JSON; callers use only the first entry of Filter.
        /// </summary>
        private class FilterSetting
        {
            public List<FilterTableSetting> Filter { get; set; }
        }

        private class FilterTableSetting
        {
            public string Table { get; set; }
            /// <summary>
            /// Optional; GetListConditionWithUnionPrimaryKeys falls back to the model's key when it
            /// is blank.
            /// </summary>
            public string PrimaryKey { get; set; }
        }

        #region 动态生成批量编辑默认值

        public Dictionary<string, string> GenerateDefaultVal(string ruleId)
        {
            Dictionary<string, string> temp = new Dictionary<string, string>();
            var seachParameters = new SearchParameters();
            // Caps the read at 999 lines, so a rule with more active lines returns only the first
            // page.
            seachParameters.PageInfo.PageSize = 999;
            seachParameters.QueryModel.Items.Add(new ConditionItem() { Field = "RULE_ID", Method = QueryMethod.Equal, Value = ruleId });
            seachParameters.QueryModel.Items.Add(new ConditionItem("IS_ACTIVE", QueryMethod.Equal, "Y"));
            // Passing false keeps the stored code values.
            var list = GetBatchEditRuleDetailQueryDTOParam(seachParameters, false);
            foreach (var item in list)
            {
                // Add throws when two active lines share a FIELD_ID or a FIELD_ID is null.
                temp.Add(item.FIELD_ID, item.TEXT_DEFAULT);
            }
            return temp;
        }

        #endregion

        /// <summary>
        /// 分页查询批量编辑字段
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<batch_edit_field> SearchBatchEditFields(SearchParameters seachParameters)
        {
            // Returns the page as entities rather than DTOs.
            return _crud.GetByPage<batch_edit_field>(seachParameters, "", false).ToList();
        }
    }
}
