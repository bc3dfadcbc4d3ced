/*
 * Maintains serial-number rules and the tables hanging off each rule (receipt types, shipping
 * types, inventory-transfer types, collect ratios and detail lines), and parses scanned serial
 * numbers against those rules. Screen operations go through an injected CRUD repository, a unit of
 * work and a base-data helper, and most line-table saves number a new row one above the rule's
 * highest LINE_ID. Parsing starts in SerialAnalysisReturn, which tries each active detail line in
 * turn. SerialAnalysisDataByRuleDetail then extracts candidate numbers by the line's processing
 * logic, filters them by the line's checks and wraps the survivors in SerialEntity rows. The SKU
 * rule stored by SetParam is instance state that the length checks and the GS1 path read, so it
 * must be set before parsing when it should apply.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.ExtendThirdParty;
using SCM.WMS7.Service.Common.ExtendThirdParty.DTO;
using SCM.WMS7.Service.Common.ExtendThirdParty.GenerateParams;
using SCM.WMS7.Service.Common.ExtendThirdParty.GenerateParams.Api;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Microsoft.EntityFrameworkCore.Storage;
using System.Text.RegularExpressions;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// Holds per-instance parsing state (_skuRule and _serialModel), so results of the parsing
    /// methods depend on the last SetParam call made on this same instance.
    /// </summary>
    class SerialRuleService : BaseService, ISerialRuleService
    {
        #region 属性&构造函数
        /// <summary>
        /// Generic helper that loads edit DTOs, runs search queries, and saves or deletes models by
        /// key for the maintenance screens.
        /// </summary>
        BaseDataServiceEx _baseDataEx;
        /// <summary>
        /// Repository used for direct entity reads, inserts, updates and deletes against the
        /// injected context; changes are persisted by _unitofWork.Commit.
        /// </summary>
        CrudRepositoryBase _crud;
        /// <summary>
        /// Unit of work whose Commit persists repository changes and whose DataContext gives raw EF
        /// access for the raw delete helper, AddRange and stored-procedure calls.
        /// </summary>
        UnitOfWork<Model.Models.scmwmsContext> _unitofWork;
        /// <summary>
        /// Work context used to resolve processors for the GS1 and API paths, to read system
        /// settings, and to feed the shared model auto-fill.
        /// </summary>
        IWmsWorkContext _unity;
        public bool IsMustParsed
        {
            get
            {
                // True only when SetParam loaded a rule whose IS_MUST_PARSED is exactly "Y";
                // before SetParam, or when the SKU has no rule id, it is false.
                return !string.IsNullOrWhiteSpace(_serialModel?.IS_MUST_PARSED) && "Y" == _serialModel?.IS_MUST_PARSED;
            }
        }
        public SerialRuleService(BaseDataServiceEx baseDataEx, CrudRepositoryBase crud, UnitOfWork<Model.Models.scmwmsContext> unitOfWork, IWmsWorkContext unity)
        {
            // The injected repository and unit of work serve every method except
            // SyncSerialRule2OtherWarehouse, which resolves its own pair per target warehouse.
            _baseDataEx = baseDataEx;
            _crud = crud;
            _unitofWork = unitOfWork;
            _unity = unity;
        }
        #endregion
        /// <summary>
        /// 自动填充模型基类数据
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="oraModel"></param>
        public new void AutoFillModelData<T>(T oraModel)
        {
            // Runs the shared helper with the work context first and the base-class fill second;
            // because this member hides the base one with new, every call inside this class goes
            // through both steps.
            CommonMethod.AutoFillModelData(oraModel, _unity);
            base.AutoFillModelData(oraModel);
        }
        #region 序列号解析公用接口
        private serial_rule _serialModel;
        private sku_rule _skuRule;
        /// <summary>
        /// 设置SKU规则
        /// </summary>
        /// <param name="skuRule"></param>
        public void SetParam(sku_rule skuRule)
        {
            // A null skuRule leaves both _skuRule and _serialModel null, since the
            // null-conditional check short-circuits before any lookup.
            _skuRule = skuRule;
            // The serial rule of the SKU, whose parsing IsMustParsed tells.
            _serialModel = string.IsNullOrEmpty(skuRule?.SERIAL_RULE_ID) ? null : _crud.GetByID<serial_rule>(skuRule.SERIAL_RULE_ID);
        }
        #endregion
        /// <summary>
        /// Copies one rule header with its detail lines, receipt types and shipping types to every
        /// other warehouse the logged-in user can reach. Each warehouse gets its own scope, is
        /// fully rewritten and committed on its own, so an exception in a later warehouse leaves
        /// the earlier ones already committed.
        /// </summary>
        public bool SyncSerialRule2OtherWarehouse(string serialRuleId)
        {
            var serialRuleModel = _crud.GetByID<serial_rule>(serialRuleId);
            if(serialRuleModel == null)
            {
                // Nothing is copied when the rule id is not found in the injected context.
                throw new BusinessException(string.Format(C.R("Setting_000675"), serialRuleId));
            }
            // The child rows are read once, before the loop, and the same lists are inserted into
            // every target warehouse.
            var receiptTypeModel = _crud.GetByQuery<serial_rule_receipt_type>(n => n.RULE_ID == serialRuleId, true);
            var shippingTypeModel = _crud.GetByQuery<serial_rule_shipping_type>(n => n.RULE_ID == serialRuleId, true);
            var ruleDetailList = _crud.GetByQuery<serial_rule_detail>(n => n.SERIAL_RULE_ID == serialRuleId, true);
            var whConfigModel = CommonMethod.GetCurrentWhConfig(_unity);
            var user = UserContext.GetLoginUser();
            // Target warehouses are those returned for the user, minus the current warehouse
            // matched by WH_GID.
            var whList = SCMRoleManageClinet.GetInstance().GetWmsWareHouses(user.UserID).Where(n => n.WH_GID != whConfigModel.WH_GID).ToList();
            if(!whList.Any())
            {
                // An empty target list throws before any warehouse is touched.
                throw new BusinessException(C.R("Setting_000676"));
            }
            foreach(var w in whList)
            {
                using IWorkContextScope childScope = UnityTool.GetCreateChildContainer(w);
                // Repository and unit of work come from the child scope so reads and writes go to
                // that warehouse's context; the using declaration disposes the scope at the end of
                // each iteration.
                CrudRepositoryBase crud = childScope.Resolve<CrudRepositoryBase>();
                UnitOfWork<Model.Models.scmwmsContext> unitOfWork = childScope.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();
                var model = crud.GetByID<serial_rule>(serialRuleId);
                if(model != null)
                {
                    // An existing header in the target is merged with the source header through
                    // Extend rather than replaced.
                    SCM.WMS7.DTO.AutoMapper.Extend(model, serialRuleModel);
                }
                else
                {
                    // WH_ID is cleared on the shared source object itself, so every later
                    // warehouse in the loop also sees the empty value.
                    serialRuleModel.WH_ID = string.Empty;
                    crud.Insert(serialRuleModel);
                }
                // Deleting all children of the rule before re-inserting leaves the target with
                // exactly the source's rows, not the old rows plus the copied ones.
                crud.Delete<serial_rule_receipt_type>(n => n.RULE_ID == serialRuleId);
                crud.Delete<serial_rule_shipping_type>(n => n.RULE_ID == serialRuleId);
                crud.Delete<serial_rule_detail>(n => n.SERIAL_RULE_ID == serialRuleId);
                if(ruleDetailList.Any())
                {
                    ruleDetailList.ForEach(n =>
                    {
                        // Detail lines keep their source LINE_ID and WH_ID and only get the
                        // auto-fill, whereas receipt and shipping rows below also have WH_ID
                        // cleared.
                        AutoFillModelData(n);
                    });
                    crud.BatchInsert<serial_rule_detail>(ruleDetailList.ToArray());
                }
                if(receiptTypeModel.Any())
                {
                    receiptTypeModel.ForEach(n =>
                    {
                        n.WH_ID = string.Empty;
                        AutoFillModelData(n);
                    });
                    crud.BatchInsert<serial_rule_receipt_type>(receiptTypeModel.ToArray());
                }
                if(shippingTypeModel.Any())
                {
                    shippingTypeModel.ForEach(n =>
                    {
                        n.WH_ID = string.Empty;
                        AutoFillModelData(n);
                    });
                    crud.BatchInsert<serial_rule_shipping_type>(shippingTypeModel.ToArray());
                }
                // Committing inside the loop makes each warehouse's rewrite its own unit.
                unitOfWork.Commit(true);
            }
            return true;
        }
        #region 序列号规则管理维护界面
        /// <summary>
        /// 根据Id删除指定配置项
        /// </summary>
        /// <param name="SerialRuleIDs"></param>
        /// <returns></returns>
        public bool DeleteSerialRuleById(List<object[]> SerialRuleIDs)
        {
            // Only the first element of each key array is used; for keys [["R1"],["R2"]] the list
            // becomes ["R1","R2"].
            List<string> serialRuleIds = SerialRuleIDs.Select(n => n[0].ToString()).ToList();
            string columnName = "RULE_ID";
            // Rows are removed child tables first and the header last; the first three tables are
            // matched on RULE_ID.
            CommonMethod.ExecuteDeleteSqlCommandInId(_unitofWork, "SERIAL_RULE_INV_TRANSFER_TYPE", columnName, serialRuleIds);
            CommonMethod.ExecuteDeleteSqlCommandInId(_unitofWork, "SERIAL_RULE_RECEIPT_TYPE", columnName, serialRuleIds);
            CommonMethod.ExecuteDeleteSqlCommandInId(_unitofWork, "SERIAL_RULE_SHIPPING_TYPE", columnName, serialRuleIds);
            // Builds "SERIAL_RULE_ID", the key column of the collect-ratio, detail and header
            // tables deleted next.
            var tableName = "SERIAL_" + columnName;
            CommonMethod.ExecuteDeleteSqlCommandInId(_unitofWork, "SERIAL_COLLECT_RATIO", tableName, serialRuleIds);
            CommonMethod.ExecuteDeleteSqlCommandInId(_unitofWork, "SERIAL_RULE_DETAIL", tableName, serialRuleIds);
            CommonMethod.ExecuteDeleteSqlCommandInId(_unitofWork, "SERIAL_RULE", tableName, serialRuleIds);
            // Clears the cached serial_rule entries so later reads do not return the deleted
            // rules.
            CacheMethod.ClearCache<serial_rule>(true);
            return true;
        }
        /// <summary>
        /// 根据id获取EditDTO
        /// </summary>
        /// <param name="SerialRuleId"></param>
        /// <returns></returns>
        public SerialRuleEditDTO GetSerialRuleEditDTOById(string SerialRuleId)
        {
            return _baseDataEx.GetEditModel<Model.Models.serial_rule, SerialRuleEditDTO>(SerialRuleId);
        }
        /// <summary>
        /// 根据条件参数获取查询DTO
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<SerialRuleQueryDTO> GetSerialRuleQueryDTOByParam(SearchParameters seachParameters)
        {
            // Like the other list queries in this class, passes an empty string, null and "PC" to
            // the helper's query method.
            return _baseDataEx.GetQueryModeList<Model.Models.serial_rule, SerialRuleQueryDTO>(seachParameters, "", null, "PC");
        }
        /// <summary>
        /// 保存SerialRuleEditDTO
        /// </summary>
        /// <param name="SerialRuleDto"></param>
        public bool SaveSerialRule(SerialRuleEditDTO SerialRuleDto)
        {
            // The rule id is the save key; the method reports true whenever no exception escapes.
            _baseDataEx.SaveModel<serial_rule, SerialRuleEditDTO>(SerialRuleDto, SerialRuleDto.SERIAL_RULE_ID);
            return true;
        }
        #endregion
        #region 序列号规则收货类型相关
        /// <summary>
        /// 根据查询条件获取SerialRuleReceiptTypeQueryDTO列表
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<SerialRuleReceiptTypeQueryDTO> GetSerialRuleReceiptTypeQueryDTOByParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<serial_rule_receipt_type, SerialRuleReceiptTypeQueryDTO>(seachParameters, "", null, "PC");
        }
        /// <summary>
        /// 根据id获取SerialRuleReceiptTypeEditDTO
        /// </summary>
        /// <param name="id"></param>
        /// <param name="lineid"></param>
        /// <returns></returns>
        public SerialRuleReceiptTypeEditDTO GetSerialRuleReceiptTypeDTOByID(string id, string lineid)
        {
            // The line id arrives as text and is parsed with decimal.Parse, so a non-numeric value
            // throws FormatException before any lookup.
            return _baseDataEx.GetEditModel<serial_rule_receipt_type, SerialRuleReceiptTypeEditDTO>(id, decimal.Parse(lineid));
        }
        /// <summary>
        /// 删除规则收货类型信息
        /// </summary>
        /// <param name="id">规则id</param>
        /// <param name="lineids">line id数组</param>
        /// <returns></returns>
        public bool DeleteSerialRuleReceiptTypeById(string id, string lineids)
        {
            // "3,5,,7" becomes [3,5,7]; an empty or comma-only string deletes nothing and skips
            // the commit, and a non-numeric entry throws before any delete.
            var lineidlist = lineids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => decimal.Parse(s)).ToList();
            if (lineidlist.Any())
            {
                _crud.Delete<serial_rule_receipt_type>(d => d.RULE_ID == id && lineidlist.Contains(d.LINE_ID));
                _unitofWork.Commit(true);
            }
            return true;
        }
        /// <summary>
        /// 保存规则收货类型信息
        /// </summary>
        /// <param name="SerialRuleReceiptTypeDto"></param>
        /// <returns></returns>
        public bool SaveSerialRuleReceiptType(SerialRuleReceiptTypeEditDTO SerialRuleReceiptTypeDto)
        {
            try
            {
                // Every receipt-type row of the rule is loaded once and both lookups below search
                // this list in memory.
                var receiptTypeList = _crud.GetByQuery<serial_rule_receipt_type>(q => q.RULE_ID == SerialRuleReceiptTypeDto.RULE_ID, true);
                // Row already using the DTO's receipt type, if any; used only for the duplicate
                // check on insert.
                var checkReceiptTypeModle = receiptTypeList.FirstOrDefault(f => f.RECEIPT_TYPE_SC == SerialRuleReceiptTypeDto.RECEIPT_TYPE_SC);
                var receiptTypeModle = receiptTypeList.FirstOrDefault(f => f.LINE_ID == SerialRuleReceiptTypeDto.LINE_ID);
                // No row has the DTO's LINE_ID, so this is an insert, refused when the receipt
                // type is already on another line of the rule; an update of an existing line skips
                // that type check.
                if (receiptTypeModle == null)
                {
                    if (checkReceiptTypeModle != null)
                    {
                        throw new BusinessException(C.R("Setting_000677"));
                    }
                    else
                    {
                        receiptTypeModle = new serial_rule_receipt_type();
                        AutoMapperTool.Map(SerialRuleReceiptTypeDto, receiptTypeModle);
                        decimal lind_id = 0;
                        if (receiptTypeList != null && receiptTypeList.Any())
                            lind_id = receiptTypeList.Max(m => m.LINE_ID);
                        receiptTypeModle.LINE_ID = lind_id + 1;
                        AutoFillModelData(receiptTypeModle);
                        _crud.Insert(receiptTypeModle);
                    }
                }
                else
                {
                    // The DTO is mapped onto the entity loaded above, and those changes are
                    // written by the Commit that follows.
                    AutoMapperTool.Map(SerialRuleReceiptTypeDto, receiptTypeModle);
                    AutoFillModelData(receiptTypeModle);
                }
                _unitofWork.Commit(true);
            }
            catch (Exception ex)
            {

                // Any failure, including the duplicate-type rejection, leaves without committing.
                throw ex;
            }
            return true;
        }
        /// <summary>
        /// 复制规则收货类型信息
        /// </summary>
        /// <param name="id">主键id</param>
        /// <param name="lineid">行id</param>
        /// <param name="types">收货类型</param>
        /// <returns></returns>
        public bool CopyReceiptType(string id, string lineid, string types)
        {
            // Target receipt types come as a comma-separated list with empty entries dropped, e.g.
            // "A,,B" gives A and B.
            var copyTypes = types.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            try
            {
                var receiptTypeList = _crud.GetByQuery<serial_rule_receipt_type>(q => q.RULE_ID == id, true);
                // On an empty rule the predicate never runs, so a malformed lineid only throws
                // FormatException when rows exist; otherwise the missing source line raises the
                // business error below.
                var receiptTypeModle = receiptTypeList.FirstOrDefault(f => f.LINE_ID == decimal.Parse(lineid));
                if (receiptTypeModle == null)
                {
                    throw new BusinessException(C.R("Setting_000678"));
                }
                decimal lind_id = 1;
                if (receiptTypeList != null && receiptTypeList.Any())
                    lind_id = receiptTypeList.Max(m => m.LINE_ID) + 1;
                var addReceiptTypeModelList = new List<serial_rule_receipt_type>();
                foreach (var item in copyTypes)
                {
                    // Only rows loaded at the start are checked, so a type listed twice in the
                    // input produces two new rows.
                    var checkReceiptTypeModle = receiptTypeList.FirstOrDefault(f => f.RECEIPT_TYPE_SC == item);
                    if (checkReceiptTypeModle == null)
                    {
                        // The new row is a copy of the source line; its creation fields are
                        // cleared so they are not carried over before the auto-fill runs.
                        var newReceiptTypeModle = CommonMethod.MapData(receiptTypeModle, new serial_rule_receipt_type());
                        newReceiptTypeModle.RECEIPT_TYPE_SC = item;
                        newReceiptTypeModle.LINE_ID = lind_id;
                        newReceiptTypeModle.CREATED_BY = null;
                        newReceiptTypeModle.CREATED_DATE = null;
                        AutoFillModelData(newReceiptTypeModle);
                        addReceiptTypeModelList.Add(newReceiptTypeModle);
                        lind_id++;
                    }
                    else
                    {
                        // A snapshot of the existing row is taken first because the next mapping
                        // overwrites it with the source line's values.
                        var tempReceiptTypeModle = CommonMethod.MapData(checkReceiptTypeModle, new serial_rule_receipt_type());
                        checkReceiptTypeModle = CommonMethod.MapData(receiptTypeModle, checkReceiptTypeModle);
                        // The target keeps its own receipt type, line number and creation data and
                        // takes every other setting from the source line.
                        checkReceiptTypeModle.RECEIPT_TYPE_SC = tempReceiptTypeModle.RECEIPT_TYPE_SC;
                        checkReceiptTypeModle.LINE_ID = tempReceiptTypeModle.LINE_ID;
                        checkReceiptTypeModle.CREATED_BY = tempReceiptTypeModle.CREATED_BY;
                        checkReceiptTypeModle.CREATED_DATE = tempReceiptTypeModle.CREATED_DATE;
                        _crud.Update(checkReceiptTypeModle);
                    }
                }
                if (addReceiptTypeModelList.Count > 0)
                {
                    // New rows are added through the DataContext set while existing ones go
                    // through the repository, and the single Commit below saves both.
                    _unitofWork.DataContext.serial_rule_receipt_type.AddRange(addReceiptTypeModelList);
                }
                _unitofWork.Commit(true);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return true;
        }
        #endregion
        #region 序列号规则出货类型相关
        /// <summary>
        /// 根据查询条件获取SerialRuleShippingTypeQueryDTO列表
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<SerialRuleShippingTypeQueryDTO> GetSerialRuleShippingTypeQueryDTOByParam(SearchParameters seachParameters)
        {
            // Uses the same query arguments as the receipt-type list.
            return _baseDataEx.GetQueryModeList<serial_rule_shipping_type, SerialRuleShippingTypeQueryDTO>(seachParameters, "", null, "PC");
        }
        /// <summary>
        /// 根据id获取SerialRuleShippingTypeEditDTO 
        /// </summary>
        /// <param name="id"></param>
        /// <param name="lineid"></param>
        /// <returns></returns>
        public SerialRuleShippingTypeEditDTO GetSerialRuleShippingTypeDTOByID(string id, string lineid)
        {
            // A non-numeric lineid throws FormatException from decimal.Parse.
            return _baseDataEx.GetEditModel<serial_rule_shipping_type, SerialRuleShippingTypeEditDTO>(id, decimal.Parse(lineid));
        }
        /// <summary>
        /// 删除规则出货类型信息
        /// </summary>
        /// <param name="id">规则id</param>
        /// <param name="lineids">line id数组</param>
        /// <returns></returns>
        public bool DeleteSerialRuleShippingTypeById(string id, string lineids)
        {
            // Same parsing as the receipt-type delete: empty entries are dropped and a comma-only
            // string skips both delete and commit.
            var lineidlist = lineids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => decimal.Parse(s)).ToList();
            if (lineidlist.Any())
            {
                _crud.Delete<serial_rule_shipping_type>(d => d.RULE_ID == id && lineidlist.Contains(d.LINE_ID));
                _unitofWork.Commit(true);
            }
            return true;
        }
        /// <summary>
        /// 保存规则出货类型信息
        /// </summary>
        /// <param name="SerialRuleShippingTypeDto"></param>
        /// <returns></returns>
        public bool SaveSerialRuleShippingType(SerialRuleShippingTypeEditDTO SerialRuleShippingTypeDto)
        {
            try
            {
                // Shipping rows are matched by ORDER_TYPE_SC for duplicates and by LINE_ID for the
                // insert-or-update decision.
                var shippingTypeList = _crud.GetByQuery<serial_rule_shipping_type>(q => q.RULE_ID == SerialRuleShippingTypeDto.RULE_ID, true);
                var checkShippingTypeModle = shippingTypeList.FirstOrDefault(f => f.ORDER_TYPE_SC == SerialRuleShippingTypeDto.ORDER_TYPE_SC);
                var shippingTypeModle = shippingTypeList.FirstOrDefault(f => f.LINE_ID == SerialRuleShippingTypeDto.LINE_ID);
                if (shippingTypeModle == null)
                {
                    // As with receipt types, the duplicate order-type check applies only on
                    // insert.
                    if (checkShippingTypeModle != null)
                    {
                        throw new BusinessException(C.R("Setting_000679"));
                    }
                    else
                    {
                        shippingTypeModle = new serial_rule_shipping_type();
                        AutoMapperTool.Map(SerialRuleShippingTypeDto, shippingTypeModle);
                        decimal line_id = 1;
                        if (shippingTypeList != null && shippingTypeList.Any())
                            line_id = shippingTypeList.Max(m => m.LINE_ID) + 1;
                        shippingTypeModle.LINE_ID = line_id;
                        AutoFillModelData(shippingTypeModle);
                        _crud.Insert(shippingTypeModle);
                    }
                }
                else
                {
                    AutoMapperTool.Map(SerialRuleShippingTypeDto, shippingTypeModle);
                    AutoFillModelData(shippingTypeModle);
                }
                _unitofWork.Commit(true);
            }
            catch (Exception ex)
            {

                throw ex;
            }
            return true;
        }
        /// <summary>
        /// 复制规则出货类型信息
        /// </summary>
        /// <param name="id">主键id</param>
        /// <param name="lineid">行id</param>
        /// <param name="types">出货单类型</param>
        /// <returns></returns>
        public bool CopyShippingType(string id, string lineid, string types)
        {
            // Target order types, comma-separated with empty entries dropped.
            var copyTypes = types.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            try
            {
                var shippingTypeList = _crud.GetByQuery<serial_rule_shipping_type>(q => q.RULE_ID == id, true);
                // An unparseable lineid only throws when the rule already has rows; on an empty
                // rule the business error below is raised instead.
                var shippingTypeModle = shippingTypeList.FirstOrDefault(f => f.LINE_ID == decimal.Parse(lineid));
                if (shippingTypeModle == null)
                {
                    throw new BusinessException(C.R("Setting_000680"));
                }
                // Computed once and advanced per new row, so new copies get consecutive numbers
                // above the current maximum.
                decimal line_id = 1;
                if (shippingTypeList != null && shippingTypeList.Any())
                    line_id = shippingTypeList.Max(m => m.LINE_ID) + 1;
                var addShippingTypeModelList = new List<serial_rule_shipping_type>();
                foreach (var item in copyTypes)
                {
                    // The lookup uses only the rows loaded above, so duplicates in the input list
                    // each create a new row.
                    var checkShippingTypeModle = shippingTypeList.FirstOrDefault(f => f.ORDER_TYPE_SC == item);
                    if (checkShippingTypeModle == null)
                    {
                        var newShippingTypeModle = CommonMethod.MapData(shippingTypeModle, new serial_rule_shipping_type());
                        newShippingTypeModle.ORDER_TYPE_SC = item;
                        newShippingTypeModle.LINE_ID = line_id;
                        newShippingTypeModle.CREATED_BY = null;
                        newShippingTypeModle.CREATED_DATE = null;
                        AutoFillModelData(newShippingTypeModle);
                        addShippingTypeModelList.Add(newShippingTypeModle);
                        line_id++;
                    }
                    else
                    {
                        // Snapshot of the target row before it is overwritten, so its own order
                        // type, line number and creation data can be restored.
                        var tempReceiptTypeModle = CommonMethod.MapData(checkShippingTypeModle, new serial_rule_shipping_type());
                        checkShippingTypeModle = CommonMethod.MapData(shippingTypeModle, checkShippingTypeModle);
                        checkShippingTypeModle.ORDER_TYPE_SC = tempReceiptTypeModle.ORDER_TYPE_SC;
                        checkShippingTypeModle.LINE_ID = tempReceiptTypeModle.LINE_ID;
                        checkShippingTypeModle.CREATED_BY = tempReceiptTypeModle.CREATED_BY;
                        checkShippingTypeModle.CREATED_DATE = tempReceiptTypeModle.CREATED_DATE;
                        _crud.Update(checkShippingTypeModle);
                    }
                }
                if (addShippingTypeModelList.Count > 0)
                {
                    // New rows go in through AddRange on the context; updated rows were passed to
                    // the repository; one Commit saves both.
                    _unitofWork.DataContext.serial_rule_shipping_type.AddRange(addShippingTypeModelList);
                }
                _unitofWork.Commit(true);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return true;
        }
        #endregion
        #region 序列号解析
        /// <summary>
        /// 序列号解析
        /// </summary>
        /// <param name="serialModel"></param>
        /// <param name="serialNo"></param>
        public SerialNOQueryDTO SerialAnalysisReturn(serial_rule serialModel, string serialNo)
        {
            SerialNOQueryDTO serialNoModel = null;
            // Only detail lines with IS_ACTIVE "Y" are tried.
            var ruleDetailList = _crud.GetByQuery<serial_rule_detail>(d => d.SERIAL_RULE_ID == serialModel.SERIAL_RULE_ID && d.IS_ACTIVE == "Y", true);
            if (ruleDetailList == null || !ruleDetailList.Any())
            {
                // A rule with no active detail lines throws a plain Exception, not a
                // BusinessException.
                throw new Exception("序列号规则未设置明细!");
            }
            var error = string.Empty;
            // Lines are tried in the order returned; the first line that yields at least one
            // SerialEntity wins and later lines are not tried.
            foreach (var detail in ruleDetailList)
            {
                try
                {
                    serialNoModel = SerialAnalysisDataByRuleDetail(serialModel, detail, serialNo);
                    if (serialNoModel == null || serialNoModel.SerialList == null || serialNoModel.SerialList.Count == 0)
                    {
                        continue;
                    }
                    return serialNoModel;
                }
                catch (Exception ex)
                {
                    // A failing line does not stop the search; its LINE_ID and message are
                    // appended to the error text and the next line is tried.
                    error += $"明细行{detail.LINE_ID}-错误:{ex.Message};";
                    continue;
                }
            }
            // Reaching this point means no line produced an entity, so the collected per-line
            // errors are thrown together.
            if (serialNoModel == null || serialNoModel.SerialList == null || serialNoModel.SerialList.Count == 0)
            {
                throw new Exception("序列号解析失败:" + error);
            }
            return serialNoModel;
        }
        /// <summary>
        /// 根据序列号规则解析序列号
        /// </summary>
        /// <param name="serialRuleModel"></param>
        /// <param name="serialModel"></param>
        /// <param name="serialNo"></param>
        public SerialNOQueryDTO SerialAnalysisDataByRuleDetail(serial_rule serialRuleModel, serial_rule_detail serialModel, string serialNo)
        {
            // Pack quantity given to every entity generated for a plain candidate below.
            int qty = 1;
            #region 实际解析过程
            // The lists on the new DTO are used with Add straight away, so the DTO must create
            // them itself.
            SerialNOQueryDTO serialNoModel = new SerialNOQueryDTO();
            //解析序列号
            if (!string.IsNullOrEmpty(serialModel.IS_PARSED) && serialModel.IS_PARSED == "Y")
            {
                // A detail whose SERIAL_RULE_ID is "GS1" skips the processing-logic switch and
                // uses the dedicated processor with the scan, the stored SKU rule and the rule
                // header.
                if (serialModel.SERIAL_RULE_ID == "GS1")
                {
                    //为了提升速度，目前针对GS1序列号写特殊解析，未通过"序列号内置类型判断"
                    var gs1Processor = _unity.Resolve<GS1SerialAnalysisService>();
                    gs1Processor.SetParam(serialNo);
                    gs1Processor.SetSkuRule(_skuRule);
                    gs1Processor.SetSerialRule(serialRuleModel);
                    // The processor's one entity is added and its SERIAL_NO copied into
                    // SERIAL_NO_LIST so the checks below can filter it and the generation step can
                    // drop it if its number is removed.
                    serialNoModel.SerialList.Add(gs1Processor.GS1SerialAnalysis());
                    serialNoModel.SERIAL_NO_LIST.AddRange(serialNoModel.SerialList.Select(n => n.SERIAL_NO).ToList());
                }
                else
                {
                    // An empty PROCESS_LOGIC_SC defaults to ConfigureRule and is written back onto
                    // the detail entity; an unknown value hits the default branch and leaves the
                    // candidate list empty.
                    serialModel.PROCESS_LOGIC_SC = string.IsNullOrEmpty(serialModel.PROCESS_LOGIC_SC) ? "ConfigureRule" : serialModel.PROCESS_LOGIC_SC;
                    switch (serialModel.PROCESS_LOGIC_SC)
                    {
                        case "ConfigureRule":
                            serialNoModel.SERIAL_NO_LIST.AddRange(SerialAnalysisByConfigureRule(serialRuleModel, serialModel, serialNo));
                            break;
                        case "CustomizedProc":
                            // The procedure is looked up by the detail's RULE_CALL_NAME among
                            // functions registered for SERIAL_RULE, read without tracking; a
                            // missing registration throws.
                            var customizeFunction = _unitofWork.DataContext.customized_function.AsNoTracking().Where(w => w.FUNCTION_CODE == serialModel.RULE_CALL_NAME && w.CALL_TABLE == "SERIAL_RULE").FirstOrDefault();
                            if (customizeFunction == null)
                            {
                                throw new BusinessException(C.R("Setting_000644"));
                            }
                            string sql = string.Empty;
                            object[] callValues;
                            // With this system setting switched on the procedure receives the scan
                            // and a length, otherwise the scan only.
                            if (CacheSysSetting.IsSettingSwitchOn(_unity, "SYS-Sony-10005"))
                            {
                                decimal length = 7;
                                if ("Y" == serialModel.IS_CHECK)
                                {
                                    // Length priority: the SKU rule's length when above 0, then
                                    // the first of the detail's SERIAL_LENGTH values, then 7; the 7 is also used when
                                    // IS_CHECK is not "Y".
                                    length = _skuRule != null && _skuRule.SERIAL_LENGTH > 0 ? _skuRule.SERIAL_LENGTH.GetValueOrDefault() : !string.IsNullOrEmpty(serialModel.SERIAL_LENGTH) && decimal.TryParse(serialModel.SERIAL_LENGTH.Split(',')[0], out var detailLength) ? detailLength : 7;
                                }
                                // The procedure name from the function row is placed into the
                                // text, while the values bind as @p0 and @p1 because
                                // QueryDataTable names parameters by position.
                                sql = string.Format("CALL {0}(@p0,@p1);", customizeFunction.CALL_NAME);
                                callValues = new object[] { serialNo, length };
                            }
                            else
                            {
                                sql = string.Format("CALL {0}(@p0);", customizeFunction.CALL_NAME);
                                callValues = new object[] { serialNo };
                            }
                            // Each returned row's first column becomes one candidate; other
                            // columns are ignored and a table with no rows leaves the list empty.
                            var dtTemp = QueryDataTable(_unitofWork.DataContext, sql, callValues);
                            if (dtTemp != null && dtTemp.Rows.Count > 0)
                            {
                                for (int i = 0; i < dtTemp.Rows.Count; i++)
                                {
                                    serialNoModel.SERIAL_NO_LIST.Add(dtTemp.Rows[i][0].ToString());
                                }
                            }
                            break;
                        case "CustomizedAPI":
                            // Only API_ADDRESS is set on the call settings; the request parameters
                            // are built from the scan alone.
                            var commonSetting = new ExtendThirdPartySettingDTO();
                            commonSetting.API_ADDRESS = serialModel.API_ADDRESS;
                            var cProcessor = _unity.Resolve<IExtendThirdPartyProcessor>();
                            var cModel = _unity.Resolve<GenerateSerialAnalysisApiParams>();
                            cModel.Init(serialNo);
                            cProcessor.SetParams(cModel);
                            var serialNoListResult = cProcessor.Execute(commonSetting);
                            // A null result leaves the candidate list empty, so this line yields
                            // nothing and SerialAnalysisReturn moves on to the next one.
                            if (serialNoListResult == null) break;
                            serialNoModel.SERIAL_NO_LIST.AddRange(serialNoListResult as List<string>);
                            break;
                        default:
                            break;
                    }
                }
            }
            else
            {
                // A detail not marked IS_PARSED "Y" treats the whole scan as the single candidate.
                serialNoModel.SERIAL_NO_LIST.Add(serialNo);
            }

            #endregion
            #region 解析后校验
            //判断解析得到的序列号列表是否为空，不为空时，校验序列号格式
            if (!string.IsNullOrEmpty(serialModel.IS_CHECK) && serialModel.IS_CHECK == "Y" && serialNoModel.SERIAL_NO_LIST.Count > 0)
            {
                // The checks run only with IS_CHECK "Y" and at least one candidate; the barcode
                // type tests the raw scan, not the parsed candidates, and a failure aborts this
                // line.
                if (!string.IsNullOrEmpty(serialModel.BARCODE_TYPE))
                {
                    if (!CheckBarocdeType(serialModel.BARCODE_TYPE, serialNo))
                    {
                        throw new BusinessException(C.R("条码类型不满足"));
                    }
                }
                // A positive SKU length takes precedence over the detail's own length list, e.g.
                // length 10 keeps "AB12345678" and drops a 9-character candidate.
                if (_skuRule != null && _skuRule.SERIAL_LENGTH > 0)
                {
                    //是否校验序列号长度和序列号规则设置的长度相同
                    serialNoModel.SERIAL_NO_LIST = serialNoModel.SERIAL_NO_LIST.Where(w => _skuRule.SERIAL_LENGTH == w.Length).ToList();
                }
                else if (!string.IsNullOrEmpty(serialModel.SERIAL_LENGTH))
                {
                    //序列号长度，支持多个
                    List<int> serialLengthList = new List<int>();
                    // "10,12,x,0" gives [10,12]; unparseable or zero entries are skipped, and if
                    // none remain every candidate is dropped.
                    int serialLengthTemp = 0;
                    foreach (var item in serialModel.SERIAL_LENGTH.Split(','))
                    {
                        int.TryParse(item, out serialLengthTemp);
                        if (serialLengthTemp > 0)
                        {
                            serialLengthList.Add(serialLengthTemp);
                        }
                    }
                    serialNoModel.SERIAL_NO_LIST = serialNoModel.SERIAL_NO_LIST.Where(w => serialLengthList.Contains(w.Length)).ToList();
                }
                if (!string.IsNullOrEmpty(serialModel.SERIAL_PREFIX))
                {
                    //序列号前缀校验
                    serialNoModel.SERIAL_NO_LIST = serialNoModel.SERIAL_NO_LIST.Where(w => w.StartsWith(serialModel.SERIAL_PREFIX)).ToList();
                }
                if (!string.IsNullOrEmpty(serialModel.SERIAL_SUFFIX))
                {
                    //序列后缀校验
                    serialNoModel.SERIAL_NO_LIST = serialNoModel.SERIAL_NO_LIST.Where(w => w.EndsWith(serialModel.SERIAL_SUFFIX)).ToList();
                }
                // "-,#" removes every candidate containing "-" or "#"; Except also collapses
                // repeated candidates into one.
                if (!string.IsNullOrEmpty(serialModel.INVALID_CHARACTER))
                {
                    //根据无效字符 去过滤
                    List<string> delSerialList = new List<string>();
                    foreach (var invalidCharacter in serialModel.INVALID_CHARACTER.Split(','))
                    {
                        delSerialList.AddRange(serialNoModel.SERIAL_NO_LIST.Where(w => w.Contains(invalidCharacter)));
                    }
                    serialNoModel.SERIAL_NO_LIST = serialNoModel.SERIAL_NO_LIST.Except(delSerialList).ToList();
                }
                if (!string.IsNullOrEmpty(serialModel.IS_FIXED_CHARACTER_CHECK) && serialModel.IS_FIXED_CHARACTER_CHECK == "Y")
                {
                    // Positions are 1-based and inclusive: BEGIN 3, END 5 and FIXED "XYZ" keep
                    // "ABXYZ9" since its characters 3 to 5 are "XYZ"; candidates shorter than END
                    // are dropped before Substring runs.
                    if (!string.IsNullOrEmpty(serialModel.FIXED_CHARACTER) && serialModel.END_INDEX >= serialModel.BEGIN_INDEX)
                    {
                        //取固定字符串
                        serialNoModel.SERIAL_NO_LIST = serialNoModel.SERIAL_NO_LIST.Where(w => w.Length >= serialModel.END_INDEX && w.Substring(Convert.ToInt32(serialModel.BEGIN_INDEX - 1), Convert.ToInt32((serialModel.END_INDEX - serialModel.BEGIN_INDEX + 1))) == serialModel.FIXED_CHARACTER).ToList();
                    }
                }
            }
            #endregion
            #region 数据生成
            // Every path except GS1 arrives with no entities, so one entity is made per surviving
            // candidate with SERIAL_TYPE "0" and the raw scan as its QR code.
            if (serialNoModel.SerialList.Count == 0)
            {
                foreach (var s in serialNoModel.SERIAL_NO_LIST)
                {
                    serialNoModel.SerialList.Add(new SerialEntity() { SERIAL_NO = s, PACK_QTY = qty, SERIAL_TYPE = "0", SERIAL_QR_CODE = serialNo });
                }
            }
            else
            {
                // On the GS1 path the existing entities are kept only if their number survived the
                // checks.
                serialNoModel.SerialList = serialNoModel.SerialList.Where(n => serialNoModel.SERIAL_NO_LIST.Contains(n.SERIAL_NO)).ToList();
            }
            #endregion
            #region 序列号中存在取值为全0的序列号
            // For the "STD" rule id the flag marks candidates made only of zeros; the pattern
            // needs at least two, so "000" matches while "0" and "0001" do not.
            if (serialModel.SERIAL_RULE_ID == "STD")
            {
                var list = serialNoModel.SERIAL_NO_LIST.OrderBy(n => n).ToList();
                foreach (var item in list)
                {
                    // The loop stops at the first match, so the flag ends true when any candidate
                    // matches and false otherwise; an empty list leaves the DTO's default.
                    serialNoModel.IsAllZero = Regex.IsMatch(item, "^0+0$");
                    if (serialNoModel.IsAllZero)
                    {
                        break;
                    }
                }
            }
            #endregion
            return serialNoModel;
        }
        /// <summary>
        /// 判断条码类型是否满足
        /// </summary>
        /// <param name="barcodeType"></param>
        /// <param name="barcode"></param>
        /// <returns></returns>
        bool CheckBarocdeType(string barcodeType, string barcode)
        {
            #region 数字
            // Tests the raw scan against the named pattern; "Digit" means ASCII digits only, e.g.
            // "0123" passes and "12A" fails.
            if (barcodeType == "Digit")
            {
                //验证数字(数字)
                System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("^[0-9]{1,}$");
                return regex.IsMatch(barcode);
            }
            #endregion
            #region 字母
            else if (barcodeType == "Char")
            {
                //验证字母(字母)
                System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("^[A-Za-z]{1,}$");
                return regex.IsMatch(barcode);
            }
            #endregion
            #region 字母后数字
            else if (barcodeType == "CharAfterDigit")
            {
                //验证数字(字母后数字)
                System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("^[A-Za-z]{1,}[0-9]{1,}$");
                // "CharAfterDigit" accepts letters followed by digits, such as "AB12".
                return regex.IsMatch(barcode);
            }
            #endregion
            #region 数字后字母
            else if (barcodeType == "DigitAfterChar")
            {
                //验证数字(数字后带字母)
                System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("^[0-9]{1,}[A-Za-z]{1,}$");
                // "DigitAfterChar" accepts digits followed by letters, such as "12AB".
                return regex.IsMatch(barcode);
            }
            #endregion
            #region 无限制
            else if (barcodeType == "Mixed")
            {
                return barcode.Length > 0;
            }
            #endregion
            // An unrecognised type returns false, so the caller throws the barcode-type error.
            return false;
        }
        /// <summary>
        /// 解析序列号
        /// </summary>
        /// <param name="serialRuleModel"></param>
        /// <param name="serialModel"></param>
        /// <param name="serialNo"></param>
        /// <returns></returns>
        List<string> SerialAnalysisByConfigureRule(serial_rule serialRuleModel, serial_rule_detail serialModel, string serialNo)
        {
            var serialNoList = new List<string>();
            // A blank scan returns an empty list at once, skipping every check including
            // PARSED_COUNT.
            if (string.IsNullOrWhiteSpace(serialNo)) return serialNoList;
            try
            {
                // Replaces serialNoList with the pieces of the scan, or with the whole scan when
                // no separators are configured.
                CheckSplitChar(serialModel, serialNo, ref serialNoList);
                // Each piece is trimmed in a fixed order: after-marker cut, before-marker cut, end
                // index, then begin index, each working on the previous step's result.
                for (int i = 0; i < serialNoList.Count; i++)
                {
                    string parsedStr = string.Empty;
                    if (!string.IsNullOrWhiteSpace(serialModel.AFTER_FIXED_CHARACTER))
                    {
                        parsedStr = CommonMethod.GetPartStringByFixedCharacter(serialNoList[i], serialModel.AFTER_FIXED_CHARACTER, true);
                        // A cut that returns the piece unchanged means the marker had no effect,
                        // which throws and ends parsing.
                        CheckFixedChar(serialNoList[i], parsedStr);
                        serialNoList[i] = parsedStr;
                    }
                    if (!string.IsNullOrWhiteSpace(serialModel.BEFORE_FIXED_CHARACTER))
                    {
                        parsedStr = CommonMethod.GetPartStringByFixedCharacter(serialNoList[i], serialModel.BEFORE_FIXED_CHARACTER, false);
                        CheckFixedChar(serialNoList[i], parsedStr);
                        serialNoList[i] = parsedStr;
                    }
                    if (serialModel.END_PARSED_INDEX > 0)
                    {
                        // The length check runs before the cut, so a piece shorter than the index
                        // throws instead of being cut.
                        CheckFixedIndex(serialNoList[i], serialModel.END_PARSED_INDEX.GetValueOrDefault());
                        serialNoList[i] = CommonMethod.GetPartStringByFixedIndex(serialNoList[i], serialModel.END_PARSED_INDEX.GetValueOrDefault(), true);
                    }
                    if (serialModel.BEGIN_PARSED_INDEX > 0)
                    {
                        CheckFixedIndex(serialNoList[i], serialModel.BEGIN_PARSED_INDEX.GetValueOrDefault());
                        serialNoList[i] = CommonMethod.GetPartStringByFixedIndex(serialNoList[i], serialModel.BEGIN_PARSED_INDEX.GetValueOrDefault(), false);
                    }
                }
                // PARSED_COUNT must parse to a non-zero number equal to the piece count: "3" with
                // two pieces throws, and "abc" parses to 0 and throws.
                if (!string.IsNullOrWhiteSpace(serialModel.PARSED_COUNT))
                {
                    var parsedCount = 0;
                    int.TryParse(serialModel.PARSED_COUNT, out parsedCount);
                    if (parsedCount == 0)
                    {
                        throw new BusinessException(C.R("Setting_000681"));
                    }
                    if (serialNoList.Count != parsedCount)
                    {
                        throw new BusinessException(string.Format(C.R("Setting_000682"), parsedCount, serialNoList.Count));
                    }
                }
            }
            catch (Exception ex)
            {
                // The detail's own IS_MUST_PARSED decides here, not the rule-level IsMustParsed:
                // "Y" rethrows wrapped with the rule name, anything else falls back to the
                // unparsed scan as the only candidate.
                if (!string.IsNullOrWhiteSpace(serialModel.IS_MUST_PARSED) && "Y" == serialModel.IS_MUST_PARSED)
                {
                    throw new BusinessException(string.Format(C.R("Setting_000683"), serialRuleModel.SERIAL_RULE_NAME, ex.Message));
                }
                else
                {
                    //默认返回解析前的
                    serialNoList = new List<string>() { serialNo };
                }
            }
            return serialNoList;
        }
        /// <summary>
        /// Replaces the caller's list rather than appending to it, which is why the list is passed
        /// by ref.
        /// </summary>
        void CheckSplitChar(serial_rule_detail serialModel, string serialNo, ref List<string> serialList)
        {
            if (string.IsNullOrEmpty(serialModel.SEPARATORS))
            {
                serialList.Add(serialNo);
                return;
            }
            var list = new List<string>();
            // SEPARATORS is itself comma-separated, so "," cannot be a separator; with ";,|" and
            // scan "A|B", ";" leaves it whole and "|" gives ["A","B"], which is kept.
            foreach (var item in serialModel.SEPARATORS.Split(','))
            {
                list = CommonMethod.SplitByString(serialNo, item);
                if (list.Count > 1 || (list.Count == 1 && serialNo != list[0]))
                {
                    serialList = list;
                    break;
                }
            }

            // When the last separator tried left the scan unchanged, none of them applied and the
            // scan is rejected.
            if (list.Count == 1 && serialNo == list[0])
            {
                throw new BusinessException(string.Format(C.R("Setting_000684"), serialNo, serialModel.SEPARATORS));
            }
            else
            {
                serialList = list;
            }
        }
        void CheckFixedChar(string sourceStr, string parsedStr)
        {
            // An unchanged string means the fixed-character cut found nothing to remove.
            if (IsSame(sourceStr, parsedStr))
            {
                throw new BusinessException(string.Format(C.R("Setting_000685"), sourceStr));
            }
        }
        void CheckFixedIndex(string sourceStr, int fixedIndex)
        {
            // Equal length is allowed; only a string strictly shorter than the index fails.
            if (sourceStr.Length < fixedIndex)
            {
                throw new BusinessException(string.Format(C.R("Setting_000686"), sourceStr.Length, fixedIndex));
            }
        }
        bool IsSame(string sourceStr, string parsedStr)
        {
            // Plain string equality, so case differences count as changed.
            return sourceStr == parsedStr;
        }
        private static DataTable QueryDataTable(DbContext context, string sql, object[] values)
        {
            // Opens the connection only if it was closed and closes only what it opened, leaving a
            // connection EF already holds open.
            DbConnection connection = context.Database.GetDbConnection();
            bool wasClosed = connection.State == ConnectionState.Closed;
            if (wasClosed) connection.Open();
            try
            {
                using DbCommand command = connection.CreateCommand();
                command.CommandText = sql;
                // Joins any transaction open on the context so the call sees uncommitted changes
                // made in it.
                command.Transaction = context.Database.CurrentTransaction?.GetDbTransaction();
                for (int i = 0; i < values.Length; i++)
                {
                    DbParameter parameter = command.CreateParameter();
                    parameter.ParameterName = "@p" + i;
                    // Parameters are named @p0, @p1 and so on by position to match the SQL text,
                    // and null values are sent as DBNull.
                    parameter.Value = values[i] ?? DBNull.Value;
                    command.Parameters.Add(parameter);
                }
                var table = new DataTable();
                using (DbDataReader reader = command.ExecuteReader())
                {
                    // The reader is fully loaded into the table and disposed before the connection
                    // is possibly closed.
                    table.Load(reader);
                }
                return table;
            }
            finally
            {
                if (wasClosed) connection.Close();
            }
        }
        #endregion
        #region 序列号汇集比

        /// <summary>
        /// 序列号汇集比列表
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<SerialRatioQueryDTO> GetSerialCollectRattoQueryByparm(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<serial_collect_ratio, SerialRatioQueryDTO>(seachParameters, "", null, "PC");
        }
        /// <summary>
        /// 序列号汇集比组合获取指定对象
        /// </summary>
        /// <param name="serialId"></param>
        /// <param name="lineId"></param>
        /// <returns></returns>
        public SerialRatioEditDto GetSerialCollectRattoEditById(string serialId, string lineId)
        {
            // A null lineId converts to 0, while non-numeric text throws FormatException.
            return _baseDataEx.GetEditModel<serial_collect_ratio, SerialRatioEditDto>(serialId, Convert.ToDecimal(lineId));
        }
        /// <summary>
        /// 保存序列号汇集比
        /// </summary>
        /// <param name="serialRattoEditDto"></param>
        /// <returns></returns>
        public SerialRatioEditDto SaveSerialRatto(SerialRatioEditDto serialRattoEditDto)
        {
            var serialRatioModel = _crud.GetByQuery<serial_collect_ratio>(s => s.SERIAL_RULE_ID.Equals(serialRattoEditDto.SERIAL_RULE_ID), true);
            if (string.IsNullOrEmpty(serialRattoEditDto.LINE_ID.ToString()))
            { serialRattoEditDto.LINE_ID = serialRatioModel == null || !serialRatioModel.Any() ? 1 : serialRatioModel.Max(m => m.LINE_ID) + 1; }
            // The DTO is returned with its assigned LINE_ID so the caller learns the new line
            // number.
            _baseDataEx.SaveModel<serial_collect_ratio, SerialRatioEditDto>(serialRattoEditDto, serialRattoEditDto.SERIAL_RULE_ID, serialRattoEditDto.LINE_ID);
            return serialRattoEditDto;
        }
        /// <summary>
        /// 删除序列号汇集比
        /// </summary>
        /// <param name="serialId"></param>
        /// <param name="lineId"></param>
        /// <returns></returns>

        public bool DeleteSerialRatto(string serialId, string lineId)
        {
            // Each comma-separated id is deleted separately; a non-numeric id throws after the
            // earlier ids were already passed to Delete.
            lineId.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList().ForEach(id =>
            {
                _baseDataEx.Delete<serial_collect_ratio>(serialId, Convert.ToDecimal(id));
            });
            return true;
        }
        #endregion
        #region 序列号规则进销存类型相关
        public List<SerialRuleInventoryTransferTypeQueryDTO> GetSerialRuleInventoryTransferTypeQueryDTOByParam(SearchParameters seachParameters)
        {
            // Uses the same query arguments as the other type lists.
            return _baseDataEx.GetQueryModeList<serial_rule_inv_transfer_type, SerialRuleInventoryTransferTypeQueryDTO>(seachParameters, "", null, "PC");
        }

        public SerialRuleInventoryTransferTypeEditDTO GetSerialRuleInventoryTransferTypeDTOByID(string id, string lineid)
        {
            // A non-numeric lineid throws FormatException.
            return _baseDataEx.GetEditModel<serial_rule_inv_transfer_type, SerialRuleInventoryTransferTypeEditDTO>(id, decimal.Parse(lineid));
        }

        public bool DeleteSerialRuleInventoryTransferTypeById(string id, string lineids)
        {
            // Empty entries are dropped and an empty list skips both delete and commit.
            var lineidlist = lineids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => decimal.Parse(s)).ToList();
            if (lineidlist.Any())
            {
                _crud.Delete<serial_rule_inv_transfer_type>(d => d.RULE_ID == id && lineidlist.Contains(d.LINE_ID));
                _unitofWork.Commit(true);
            }
            return true;
        }

        public bool SaveSerialRuleInventoryTransferType(SerialRuleInventoryTransferTypeEditDTO SerialRuleInventoryTransferTypeDto)
        {
            try
            {
                // Unlike the receipt and shipping saves, there is no check for the same transfer
                // type on another line; only LINE_ID decides insert or update.
                var invtransferTypeList = _crud.GetByQuery<serial_rule_inv_transfer_type>(q => q.RULE_ID == SerialRuleInventoryTransferTypeDto.RULE_ID, true);
                var invtransferTypeModle = invtransferTypeList.FirstOrDefault(f => f.LINE_ID == SerialRuleInventoryTransferTypeDto.LINE_ID);
                if (invtransferTypeModle == null)
                {
                    invtransferTypeModle = new serial_rule_inv_transfer_type();
                    AutoMapperTool.Map(SerialRuleInventoryTransferTypeDto, invtransferTypeModle);
                    decimal line_id = 1;
                    if (invtransferTypeList != null && invtransferTypeList.Any())
                        line_id = invtransferTypeList.Max(m => m.LINE_ID) + 1;
                    invtransferTypeModle.LINE_ID = line_id;
                    AutoFillModelData(invtransferTypeModle);
                    _crud.Insert(invtransferTypeModle);
                }
                else
                {
                    AutoMapperTool.Map(SerialRuleInventoryTransferTypeDto, invtransferTypeModle);
                    AutoFillModelData(invtransferTypeModle);
                }
                _unitofWork.Commit(true);
            }
            catch (Exception ex)
            {

                throw ex;
            }
            return true;
        }
        #endregion
        #region 序列号规则明细维护界面
        public SerialRuleDetailEditDTO GetSerialRuleDetailEditDTOById(string SerialRuleId, decimal LineID)
        {
            // Detail lines are keyed by rule id plus line number.
            return _baseDataEx.GetEditModel<serial_rule_detail, SerialRuleDetailEditDTO>(SerialRuleId, LineID);
        }
        /// <summary>
        /// Saves one detail line; a line without a number is a new one after the rule's highest.
        /// </summary>
        public bool SaveSerialRuleDetail(SerialRuleDetailEditDTO SerialRuleDto)
        {
            if (SerialRuleDto.LINE_ID == 0)
            {
                SerialRuleDto.LINE_ID = (_crud.GetByQuery<serial_rule_detail>(q => q.SERIAL_RULE_ID == SerialRuleDto.SERIAL_RULE_ID).Select(s => (decimal?)s.LINE_ID).Max() ?? 0) + 1;
            }
            _baseDataEx.SaveModel<serial_rule_detail, SerialRuleDetailEditDTO>(SerialRuleDto, SerialRuleDto.SERIAL_RULE_ID, SerialRuleDto.LINE_ID);
            return true;
        }
        /// <summary>
        /// 删除选中明细
        /// </summary>
        /// <param name="SerialRuleID"></param>
        /// <param name="LineID"></param>
        /// <returns></returns>
        public bool DeleteSerialRuleDetail(string SerialRuleID, string LineID)
        {
            // "2" gives [2] and "2,3" gives [2,3]; empty entries are not dropped here, so "2,,3"
            // throws FormatException.
            var lineIDs = LineID.Contains(",") == false ? new List<decimal>() { decimal.Parse(LineID) } : LineID.Split(",").Select(s => decimal.Parse(s)).ToList();
            _baseDataEx.Delete<serial_rule_detail>(d => d.SERIAL_RULE_ID == SerialRuleID && lineIDs.Contains(d.LINE_ID));
            return true;
        }
        /// <summary>
        /// 根据Id删除指定配置项
        /// </summary>
        /// <param name="SerialRuleIDs"></param>
        /// <returns></returns>
        public bool DeleteSerialRuleDetailById(List<object[]> SerialRuleIDs)
        {
            // Only two-element keys (rule id, line id) are handled; keys of any other length are
            // skipped without error.
            SerialRuleIDs.ForEach(keySet =>
            {
                if (keySet.Length == 2)
                {
                    this.DeleteSerialRuleDetail(keySet[0].ToString(), keySet[1].ToString());
                }
            });
            return true;
        }
        /// <summary>
        /// 根据查询条件获取SerialRuleDetailQueryDTO列表
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<SerialRuleDetailQueryDTO> GetSerialRuleDetailQueryDTOByParam(SearchParameters seachParameters)
        {
            // Uses the same query arguments as the other list queries.
            return _baseDataEx.GetQueryModeList<serial_rule_detail, SerialRuleDetailQueryDTO>(seachParameters, "", null, "PC");
        }
        #endregion


    }
}
