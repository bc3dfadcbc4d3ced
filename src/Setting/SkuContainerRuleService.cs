/*
 * Manages outbound container-matching rules, their numbered detail lines (priorities), and the
 * order and SKU filters attached to each line, writing through a CRUD repository and saving with a
 * unit-of-work commit. The service is stateful: the current rule and detail line live in fields,
 * so callers load them with the SetSkuContainerRule and SetSkuContainerRuleDetail overloads before
 * Edit or EditDetail, while Create requires that no rule has been loaded. Detail lines are
 * numbered per rule as one above the highest existing line. Deletions remove SKU filters, order
 * filters and detail lines before their owning line or rule, and editing a detail line replaces
 * its order filters from a JSON list.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Setting
{
    /// <summary>
    /// 出库容器匹配规则
    /// </summary>
    public class SkuContainerRuleService : ISkuContainerRuleService
    {
        /// <summary>
        /// Work context handed to AutoFillModelData whenever an entity is created or changed here.
        /// </summary>
        private IWmsWorkContext _unity;
        private CrudRepositoryBase _crud;
        /// <summary>
        /// Saves what was staged through _crud; each public write method ends with one Commit,
        /// except Delete, which commits once per deletable group and not at all when every rule is
        /// active.
        /// </summary>
        private UnitOfWork<scmwmsContext> _unitofWork;
        /// <summary>
        /// 规则
        /// </summary>
        private sku_container_rule _skuContainerRule;
        /// <summary>
        /// 规则明细
        /// </summary>
        private sku_container_rule_detail _skuContainerRuleDetail;
        /// <summary>
        /// 行Id
        /// </summary>
        private int _maxLineId;
        /// <summary>
        /// 规则Id
        /// </summary>
        private string _ruleId;
        /// <summary>
        /// Only stores dependencies; the rule and detail fields start null, so Create can run at
        /// once but Edit and EditDetail need a Set call first.
        /// </summary>
        public SkuContainerRuleService(IWmsWorkContext unity, CrudRepositoryBase crud, UnitOfWork<scmwmsContext> unitofWork)
        {
            _unity = unity;
            _crud = crud;
            _unitofWork = unitofWork;
        }
        /// <summary>
        /// 新建规则
        /// </summary>
        /// <param name="editModel"></param>
        /// <returns></returns>
        public string Create(SkuContainerRuleEditDTO editModel)
        {
            // Throws when a rule is already loaded into this instance, for example after
            // SetSkuContainerRule; a fresh instance passes.
            CheckExist();
            _skuContainerRule = new sku_container_rule();
            // The mapped entity is inserted first and completed by AutoFillModelData afterwards;
            // both steps come before the single Commit.
            _crud.Insert(WmsAutoMapper.Mapper.Map(editModel, _skuContainerRule));
            CommonMethod.AutoFillModelData(_skuContainerRule, _unity, true);
            _unitofWork.Commit();
            // Returns the id as sent in the DTO rather than reading it back from the entity.
            return editModel.SKU_CONTAINER_RULE_ID;
        }
        /// <summary>
        /// 删除规则
        /// </summary>
        /// <param name="ids"></param>
        public List<SyncResult> Delete(List<string> ids)
        {
            List<SyncResult> syncResults = new List<SyncResult>();
            // Loads only rules that exist among ids and groups them by IS_ACTIVE; ids that match
            // no rule get no entry in the result list.
            var list = _crud.GetByQuery<sku_container_rule>(n => ids.Contains(n.SKU_CONTAINER_RULE_ID), true).GroupBy(n => n.IS_ACTIVE);
            foreach (var group in list)
            {
                // Active rules are refused with one failed result each; any other IS_ACTIVE value,
                // null included, counts as deletable. Example: ids A (Y), B (N), C (N) reports A
                // as failed and deletes B and C together.
                if (group.Key == "Y")
                {
                    foreach (var obj in group)
                    {
                        syncResults.Add(new SyncResult() { IS_OK = "N", DATA_ID = obj.SKU_CONTAINER_RULE_ID, ERROR_MSG = "当前规则正在使用不能删除!" });
                    }
                    continue;
                }
                foreach (var obj in group)
                {
                    syncResults.Add(new SyncResult() { IS_OK = "Y", DATA_ID = obj.SKU_CONTAINER_RULE_ID });
                }
                var groupIds = group.Select(n => n.SKU_CONTAINER_RULE_ID).ToList();
                // Child rows go first: SKU filters, order filters and detail lines, then the rules
                // themselves, all committed together for this group.
                _crud.BatchDelete<sku_container_rule_sku_filter>(n => groupIds.Contains(n.SKU_CONTAINER_RULE_ID));
                _crud.BatchDelete<sku_container_rule_order_filter>(n => groupIds.Contains(n.SKU_CONTAINER_RULE_ID));
                _crud.BatchDelete<sku_container_rule_detail>(n => groupIds.Contains(n.SKU_CONTAINER_RULE_ID));
                _crud.BatchDelete<sku_container_rule>(n => groupIds.Contains(n.SKU_CONTAINER_RULE_ID));
                _unitofWork.Commit();
            }
            return syncResults;
        }
        /// <summary>
        /// 修改规则
        /// </summary>
        /// <param name="editModel"></param>
        public void Edit(SkuContainerRuleEditDTO editModel)
        {
            // Needs a rule loaded by SetSkuContainerRule; otherwise it throws before anything is
            // mapped.
            CheckNoExist();
            // Maps onto the loaded entity in place; no explicit update call is made before the
            // Commit below.
            WmsAutoMapper.Mapper.Map(editModel, _skuContainerRule);
            CommonMethod.AutoFillModelData(_skuContainerRule, _unity, true);
            _unitofWork.Commit();
        }

        public List<sku_container_rule> Search(SearchParameters searchParameters)
        {
            // Paging and filtering are left to GetByPage with the caller's parameters.
            return _crud.GetByPage<sku_container_rule>(searchParameters).ToList();
        }
        /// <summary>
        /// 验证数据存在
        /// </summary>
        private void CheckNoExist()
        {
            if (_skuContainerRule == null)
            {
                throw new BusinessException(C.R("数据不存在或已删除"));
            }
        }
        /// <summary>
        /// 判断数据是否存在
        /// </summary>
        private void CheckExist()
        {
            // Opposite of CheckNoExist; the message names the id of the rule that is already
            // loaded.
            if (_skuContainerRule != null)
            {
                throw new BusinessException(C.R("出库货品容器匹配规则" + _skuContainerRule.SKU_CONTAINER_RULE_ID + ",数据已经存在,不允许创建"));
            }
        }

        public sku_container_rule GetRuleById(string id)
        {
            return _crud.GetByID<sku_container_rule>(id);
        }
        /// <summary>
        /// 创建优先级
        /// </summary>
        /// <param name="detailEditModel"></param>
        public string CreateDetail(SkuContainerRuleDetailEditDTO detailEditModel)
        {
            // GetMaxLineId reads the rule id from this field instead of a parameter, so it must be
            // set before that call.
            _ruleId = detailEditModel.SKU_CONTAINER_RULE_ID;
            GetMaxLineId();
            _skuContainerRuleDetail = new sku_container_rule_detail();
            detailEditModel.LINE_ID = _maxLineId + 1;
            WmsAutoMapper.Mapper.Map(detailEditModel, _skuContainerRuleDetail);
            // When no container type is sent, it is copied from the container with CONTAINER_ID;
            // an unknown container leaves an empty string.
            if (string.IsNullOrEmpty(_skuContainerRuleDetail.CONTAINER_TYPE))
            {
                var container = _crud.GetByID<container>(_skuContainerRuleDetail.CONTAINER_ID);
                _skuContainerRuleDetail.CONTAINER_TYPE = container == null ? "" : container.CONTAINER_TYPE;
            }
            CommonMethod.AutoFillModelData(_skuContainerRuleDetail, _unity, true);
            _crud.Insert(_skuContainerRuleDetail);
            _unitofWork.Commit();
            // Returns the new line number as text.
            return _skuContainerRuleDetail.LINE_ID.ToString();
        }
        /// <summary>
        /// 获取最大的行Id
        /// </summary>
        /// <returns></returns>
        private void GetMaxLineId()
        {
            // Reads every detail line of _ruleId; with none found _maxLineId is not touched, so on
            // a fresh instance it stays 0 and the first line becomes 1.
            var list = _crud.GetByQuery<sku_container_rule_detail>(n => n.SKU_CONTAINER_RULE_ID == _ruleId, true);
            if (list.Any())
            {
                _maxLineId = list.Max(n => n.LINE_ID);
            }
        }
        /// <summary>
        /// 批量删除优先级
        /// </summary>
        /// <param name="id"></param>
        /// <param name="lineIds"></param>
        public void DeleteDetail(string id, List<int> lineIds)
        {
            // Only the given line numbers of rule id are removed, filters before their detail
            // lines, in one commit; lines with the same numbers under other rules are kept.
            _crud.BatchDelete<sku_container_rule_sku_filter>(n => n.SKU_CONTAINER_RULE_ID == id && lineIds.Contains(n.LINE_ID));
            _crud.BatchDelete<sku_container_rule_order_filter>(n => n.SKU_CONTAINER_RULE_ID == id && lineIds.Contains(n.LINE_ID));
            _crud.BatchDelete<sku_container_rule_detail>(n => n.SKU_CONTAINER_RULE_ID == id && lineIds.Contains(n.LINE_ID));
            _unitofWork.Commit();
        }
        /// <summary>
        /// 验证DETAIL数据存在
        /// </summary>
        private void CheckDetailNoExist()
        {
            if (_skuContainerRuleDetail == null)
            {
                throw new BusinessException(C.R("数据不存在或已删除"));
            }
        }
        /// <summary>
        /// 修改优先级
        /// </summary>
        /// <param name="detailEditModel"></param>
        public void EditDetail(SkuContainerRuleDetailEditDTO detailEditModel)
        {
            // Needs the line loaded by SetSkuContainerRuleDetail; the DTO is mapped onto that
            // entity.
            CheckDetailNoExist();
            WmsAutoMapper.Mapper.Map(detailEditModel, _skuContainerRuleDetail);
            // Same container-type fallback as CreateDetail.
            if (string.IsNullOrEmpty(_skuContainerRuleDetail.CONTAINER_TYPE))
            {
                var container = _crud.GetByID<container>(_skuContainerRuleDetail.CONTAINER_ID);
                _skuContainerRuleDetail.CONTAINER_TYPE = container == null ? "" : container.CONTAINER_TYPE;
            }
            CommonMethod.AutoFillModelData(_skuContainerRuleDetail, _unity, true);
            // Order filters are rebuilt here so the line change and the new filters share the one
            // Commit below.
            ProcessOrderFilter(detailEditModel);
            _unitofWork.Commit();
        }
        /// <summary>
        /// 处理订单过滤
        /// </summary>
        private void ProcessOrderFilter(SkuContainerRuleDetailEditDTO detailEditModel)
        {
            // Clears every order filter of the current line first, so the JSON replaces rather
            // than adds; a null or empty OrderFilter therefore just removes the filters.
            _crud.BatchDelete<sku_container_rule_order_filter>(n => _skuContainerRuleDetail.SKU_CONTAINER_RULE_ID == n.SKU_CONTAINER_RULE_ID && _skuContainerRuleDetail.LINE_ID == n.LINE_ID);
            if (!string.IsNullOrEmpty(detailEditModel.OrderFilter))
            {
                // OrderFilter is a JSON array of ConstraintSetValue; if it yields null or an empty
                // list, nothing is inserted.
                var orderFilters = JsonConvert.DeserializeObject<List<ConstraintSetValue>>(detailEditModel.OrderFilter);
                if (orderFilters != null && orderFilters.Count > 0)
                {
                    var newSkuContainerRuleOrderFilters = new List<sku_container_rule_order_filter>();
                    // SEQ_NO follows the JSON order starting at 1: three entries get 1, 2 and 3.
                    var seqNo = 1;
                    foreach (var orderFiter in orderFilters)
                    {
                        var skuContainerRuleOrderFilter = new sku_container_rule_order_filter();
                        skuContainerRuleOrderFilter.GUID = CommonMethod.GenerateGUID();
                        // Each row is keyed by the current line's rule id and line number, with a
                        // fresh GUID of its own.
                        skuContainerRuleOrderFilter.SKU_CONTAINER_RULE_ID = _skuContainerRuleDetail.SKU_CONTAINER_RULE_ID;
                        skuContainerRuleOrderFilter.LINE_ID = _skuContainerRuleDetail.LINE_ID;
                        skuContainerRuleOrderFilter.SEQ_NO = seqNo;
                        skuContainerRuleOrderFilter.OPERATOR = orderFiter.op;
                        skuContainerRuleOrderFilter.FILTER_TABLE = orderFiter.tableValueSC;
                        skuContainerRuleOrderFilter.FILTER_FIELD = orderFiter.filedValue;
                        skuContainerRuleOrderFilter.GROUP = orderFiter.group;
                        skuContainerRuleOrderFilter.LOGIC = orderFiter.logic;
                        skuContainerRuleOrderFilter.FILTER_VALUE = orderFiter.val;
                        CommonMethod.AutoFillModelData(skuContainerRuleOrderFilter, _unity, true);
                        newSkuContainerRuleOrderFilters.Add(skuContainerRuleOrderFilter);
                        seqNo++;
                    }
                    // All new rows go in as one batch insert.
                    _crud.BatchInsert(newSkuContainerRuleOrderFilters.ToArray());
                }
            }
        }
        public List<sku_container_rule_detail> SearchDetail(SearchParameters searchParameters)
        {
            return _crud.GetByPage<sku_container_rule_detail>(searchParameters).ToList();
        }
        /// <summary>
        /// 根据Id获取优先级
        /// </summary>
        /// <param name="id"></param>
        /// <param name="lineId"></param>
        /// <returns></returns>
        public sku_container_rule_detail GetDetailById(string id, int lineId)
        {
            // Looks up a detail line by its rule id and line number together.
            return _crud.GetByID<sku_container_rule_detail>(id, lineId);
        }
        /// <summary>
        /// 查找出库货品过滤条件
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<sku_container_rule_order_filter> SearchOrderFilter(SearchParameters searchParameters)
        {
            return _crud.GetByPage<sku_container_rule_order_filter>(searchParameters).ToList();
        }
        /// <summary>
        /// 批量新增货品过滤: each filter needs its rule line and the owner's sku, and is added once
        /// per rule line; a failing filter is reported and the others are still added, in one commit.
        /// </summary>
        public List<SyncResult> CreateSkuFilter(List<SkuContainerRuleSkuFilterEditDTO> skuFilterList)
        {
            var results = new List<SyncResult>();
            foreach (var skuFilter in skuFilterList)
            {
                try
                {
                    // Replaces the shared detail field for each item; a missing line makes
                    // CheckDetailNoExist throw, and that item is reported as failed.
                    SetSkuContainerRuleDetail(skuFilter.SKU_CONTAINER_RULE_ID, skuFilter.LINE_ID);
                    CheckDetailNoExist();
                    // The SKU must exist for the given owner; the same SKU id under another owner
                    // does not count.
                    if (_crud.Get<sku>(n => n.OWNER_ID == skuFilter.OWNER_ID && n.SKU_ID == skuFilter.SKU_ID, true) == null)
                    {
                        throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("SKU_ID"), skuFilter.SKU_ID));
                    }
                    // A filter is a duplicate only when rule, line, owner and SKU all match, so
                    // the same SKU may sit on several lines.
                    if (_crud.Get<sku_container_rule_sku_filter>(n => n.SKU_CONTAINER_RULE_ID == skuFilter.SKU_CONTAINER_RULE_ID && n.LINE_ID == skuFilter.LINE_ID
                        && n.OWNER_ID == skuFilter.OWNER_ID && n.SKU_ID == skuFilter.SKU_ID, true) != null)
                    {
                        throw new BusinessException(string.Format(C.R("{0}[{1}]已存在"), C.R("SKU_ID"), skuFilter.SKU_ID));
                    }
                    var filter = WmsAutoMapper.Mapper.Map<SkuContainerRuleSkuFilterEditDTO, sku_container_rule_sku_filter>(skuFilter);
                    filter.GUID = CommonMethod.GenerateGUID();
                    CommonMethod.AutoFillModelData(filter, _unity, true);
                    _crud.Insert(filter);
                    results.Add(new SyncResult { DATA_ID = skuFilter.SKU_ID, IS_OK = "Y" });
                }
                catch (Exception ex)
                {
                    // The exception message becomes the item's error; DATA_ID is the SKU id, so
                    // the result does not show which line failed.
                    results.Add(new SyncResult { DATA_ID = skuFilter.SKU_ID, IS_OK = "N", ERROR_MSG = ex.Message });
                }
            }
            // Commits once after the loop, even when every item failed.
            _unitofWork.Commit();
            return results;
        }
        /// <summary>
        /// 批量删除货品过滤
        /// </summary>
        /// <param name="guids"></param>
        public void DeleteSkuFilter(List<string> guids)
        {
            // Removes filters by their own GUID, whatever rule or line they belong to, and
            // commits.
            _crud.BatchDelete<sku_container_rule_sku_filter>(n => guids.Contains(n.GUID));
            _unitofWork.Commit();
        }

        public List<vscr_sku_filter_list> SearchSkuFilter(SearchParameters searchParameters)
        {
            // Reads from vscr_sku_filter_list with the same paged search as the other lists.
            return _crud.GetByPage<vscr_sku_filter_list>(searchParameters).ToList();
        }

        public void SetSkuContainerRule(string id)
        {
            // Loads the rule by id; if GetByID returns null, the field becomes null and a later
            // Edit throws.
            _skuContainerRule = _crud.GetByID<sku_container_rule>(id);
        }
        public void SetSkuContainerRule(sku_container_rule skuContainerRule)
        {
            // Uses an entity the caller already holds, skipping the lookup.
            _skuContainerRule = skuContainerRule;
        }
        public void SetSkuContainerRuleDetail(string ruleId, int lineId)
        {
            // Loads the detail line by rule id and line number; EditDetail relies on this field
            // being set.
            _skuContainerRuleDetail = _crud.GetByID<sku_container_rule_detail>(ruleId, lineId);
        }
        public void SetSkuContainerRuleDetail(sku_container_rule_detail skuContainerRuleDetail)
        {
            _skuContainerRuleDetail = skuContainerRuleDetail;
        }
    }
}
