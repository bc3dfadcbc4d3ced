/*
 * Builds SQL-style condition strings from rule filter rows and uses them to test a single order,
 * order detail or SKU in memory against outbound validation and allocation rules.
 * ValidationOtOrderAndSkuFilter walks rule lines in list order. For each line it evaluates the
 * order, detail and SKU filter groups through GetFilterSql and a string Where over a one-element
 * list. It returns the first line whose groups all match, or throws with the line's filled-in
 * template when that line is in forbidden mode. The Set methods store caller-supplied caches in
 * instance fields, and PublicAllocateFunc and AllocateSkuFilter read the rule cache when it is
 * set, otherwise falling back to CacheMethod or the repository. PublicAllocateFunc gates
 * allocation on CheckLogisticsFinance and an active rule before delegating to
 * AllocateDetailMethod, while UpdateShippingIntransitProcess stamps or clears in-transit step rows
 * without saving them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using Quantum.FrameWorkCore.WebUI;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.List;
using SCM.WMS7.Model.Utility;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx.Paging;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.Cache;
using System.Text;
using RuleSetValue = Quantum.FrameWorkCore.WebUI.RuleSetValue;

namespace SCM.WMS7.Service.Outbound
{
    public partial class OutboundCommonMethod : BaseService
    {
        #region 订单过滤与Sku过滤sql生成
        /// <summary>
        /// 订单过滤sql生成
        /// </summary>
        /// <param name="orderFilter"></param>
        /// <param name="isRenSql">true 数据库字段没有别名,false 需要加别名</param>
        /// <param name="NameReplace">a 替换为 b 格式</param>
        /// <returns></returns>
        public string GetOrderFilterSql(List<validation_ot_rule_o_filter> orderFilter, bool isRenSql = false, Dictionary<string, string> NameReplace = null)
        {
            // A null or empty filter list yields an empty string instead of a clause, so the
            // caller gets no restriction at all.
            if (orderFilter == null || orderFilter.Count == 0)
            {
                return string.Empty;
            }

            // With isRenSql each field is qualified by its table, and NameReplace can swap the
            // table for an alias. For example, table SHIPPING_ORDER, field OWNER_ID and
            // NameReplace {SHIPPING_ORDER: a} give a.OWNER_ID; without a matching key the result
            // is SHIPPING_ORDER.OWNER_ID. This branch uses the ForDB builder.
            if (isRenSql)
            {
                return QtRuleSet.BuildSqlWhereByRuleForDB(orderFilter.Select(ruleItem => new RuleSetValue
                {
                    FiledValue = string.Format("{0}.{1}", NameReplace != null && NameReplace.ContainsKey(ruleItem.FILTER_TABLE) ? NameReplace[ruleItem.FILTER_TABLE] : ruleItem.FILTER_TABLE, ruleItem.FILTER_FIELD),
                    Group = ruleItem.GROUP,
                    Logic = ruleItem.LOGIC,
                    Op = ruleItem.OPERATOR,
                    Val = ruleItem.FILTER_VALUE,
                    SortId = DataConver.GetInt(ruleItem.LINE_ID)
                }).ToList()).ToString();
            }

            // Otherwise fields stay unqualified and go through BuildSqlWhereByRule, the same
            // builder GetFilterSql uses, whose output this file evaluates in memory against DTO
            // lists. Group, logic, operator and value are copied as is, and SortId comes from
            // LINE_ID.
            return QtRuleSet.BuildSqlWhereByRule(orderFilter.Select(ruleItem => new RuleSetValue
                {
                    FiledValue = ruleItem.FILTER_FIELD,
                    Group = ruleItem.GROUP,
                    Logic = ruleItem.LOGIC,
                    Op = ruleItem.OPERATOR,
                    Val = ruleItem.FILTER_VALUE,
                    SortId = DataConver.GetInt(ruleItem.LINE_ID)
                }).ToList()).ToString();
        }

        /// <summary>
        /// 订单过滤sql生成
        /// </summary>
        /// <param name="orderFilter"></param>
        /// <returns></returns>
        public string GetFilterSql(List<RuleSetValue> orderFilter)
        {
            if (orderFilter == null || orderFilter.Count == 0)
            {
                return string.Empty;
            }

            // Rows already in RuleSetValue form are passed straight to the builder; only the empty
            // case is handled here.
            return QtRuleSet.BuildSqlWhereByRule(orderFilter).ToString();
        }

        /// <summary>
        /// 货品过滤sql生成
        /// </summary>
        /// <param name="skuFilter"></param>
        /// <param name="isRenSql">true 数据库字段没有别名,false 需要加别名</param>
        /// <param name="NameReplace">a 替换为 b 格式</param>
        /// <returns></returns>
        public string GetSkuFilterSql(List<validation_ot_rule_sku_filter> skuFilter, bool isRenSql = false, Dictionary<string, string> NameReplace = null)
        {
            // Same handling as GetOrderFilterSql, applied to SKU filter rows: empty input gives an
            // empty string.
            if (skuFilter == null || skuFilter.Count == 0)
            {
                return string.Empty;
            }

            if (isRenSql)
            {
                // Qualified form: the table name, or its NameReplace alias when the key exists,
                // followed by a dot and the field.
                return QtRuleSet.BuildSqlWhereByRuleForDB(skuFilter.Select(ruleItem => new RuleSetValue
                {
                    FiledValue = string.Format("{0}.{1}", NameReplace != null && NameReplace.ContainsKey(ruleItem.FILTER_TABLE) ? NameReplace[ruleItem.FILTER_TABLE] : ruleItem.FILTER_TABLE, ruleItem.FILTER_FIELD),
                    Group = ruleItem.GROUP,
                    Logic = ruleItem.LOGIC,
                    Op = ruleItem.OPERATOR,
                    Val = ruleItem.FILTER_VALUE,
                    SortId = DataConver.GetInt(ruleItem.LINE_ID)
                }).ToList()).ToString();
            }

            // Unqualified form, built the same way as the order version.
            return QtRuleSet.BuildSqlWhereByRule(skuFilter.Select(ruleItem => new RuleSetValue
            {
                FiledValue = ruleItem.FILTER_FIELD,
                Group = ruleItem.GROUP,
                Logic = ruleItem.LOGIC,
                Op = ruleItem.OPERATOR,
                Val = ruleItem.FILTER_VALUE,
                SortId = DataConver.GetInt(ruleItem.LINE_ID)
            }).ToList()).ToString();
        }
        #endregion

        #region 订单和货品过滤
        /// <summary>
        /// 订单过滤和Sku过滤
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="validationOtList"></param>
        /// <param name="orderDto"></param>
        /// <param name="skuModel"></param>
        /// <param name="detailModel"></param>
        /// <param name="otruleOFilterList"></param>
        /// <param name="otruleSkuFilterList"></param>
        public validation_ot_rule_detail ValidationOtOrderAndSkuFilter(IWmsWorkContext unity, List<validation_ot_rule_detail> validationOtList, ShippingOrderEditDTO orderDto, sku skuModel, 
            shipping_order_detail detailModel, List<validation_ot_rule_o_filter> otruleOFilterList = null, List<validation_ot_rule_sku_filter> otruleSkuFilterList = null)
        {
            // No rule lines means nothing can match, so null is returned and the caller treats the
            // order as unconstrained.
            if (validationOtList.IsEmpty())
            {
                return null;
            }

            var crudBase = unity.Resolve<CrudRepositoryBase>();

            // Distinct rule and line ids limit the repository loads below to filters belonging to
            // these lines. Exact pairing of rule id and line id happens per line inside the loop.
            var ruleids = validationOtList.Select(s => s.VALIDATION_OT_RULE_ID).Distinct().ToList();
            var lineids = validationOtList.Select(s => s.LINE_ID).Distinct().ToList();
            // Drops the first six characters of the first line's type code. This requires at least
            // six characters, and the result is reused in the error template for every line.
            var constraintsExcuteModel = validationOtList.FirstOrDefault().VALIDATION_OT_TYPE_SC.Substring(6);

            List<validation_ot_rule_o_filter> otruleOFilter = null;
            List<validation_ot_rule_o_filter> otruleOFilterOrder = null;
            List<validation_ot_rule_o_filter> otruleOFilterDetail = null;
            List<validation_ot_rule_sku_filter> otruleSkuFilter = null;
            List<validation_ot_rule_sku_filter> otruleSkuFilterRule = null;

            if (otruleOFilterList == null)
            {
                // Without a supplied list, filters are read from the repository by rule id and
                // line id.
                otruleOFilter = unity.Resolve<CrudRepository<validation_ot_rule_o_filter>>().GetByQuery(q => ruleids.Contains(q.VALIDATION_OT_RULE_ID) && lineids.Contains(q.LINE_ID.Value)).ToList();
            }
            else
            {
                // A supplied list is narrowed only by line id. LINE_ID must be non-null here,
                // because .Value is read.
                otruleOFilter = otruleOFilterList.Where(n => lineids.Contains(n.LINE_ID.Value)).ToList();
            }

            if (otruleSkuFilterList == null)
            {
                otruleSkuFilter = unity.Resolve<CrudRepository<validation_ot_rule_sku_filter>>().GetByQuery(q => ruleids.Contains(q.VALIDATION_OT_RULE_ID) && lineids.Contains(q.LINE_ID.Value)).ToList();
            }
            else
            {
                // Same narrowing for supplied SKU filters; the rule id is matched later per line.
                otruleSkuFilter = otruleSkuFilterList.Where(n => lineids.Contains(n.LINE_ID.Value)).ToList();
            }

            foreach (var validationOtModel in validationOtList)
            {
                var orderFilterResult = false;
                var orderDetailFilterResult = false;
                var skuFilterResult = false;
                var orderIsExist = new List<RuleSetValue>();
                var orderDetailIsExist = new List<RuleSetValue>();
                var skuIsExist = new List<RuleSetValue>();
                // Forbidden-mode lines do not return a match; a full match on them raises a
                // business error instead.
                var isDisableModel = validationOtModel.CONSTRAINTS_EXCUTE_MODEL == EnumExtensions.OrdinalCode(ConstraintsExcuteModel.Forbidden);

                // Order-level filters are the rows for this rule line whose table is
                // SHIPPING_ORDER. They are ordered by SEQ_NO so the groups and logic are built in
                // their configured sequence.
                otruleOFilterOrder = otruleOFilter.Where(q => q.VALIDATION_OT_RULE_ID == validationOtModel.VALIDATION_OT_RULE_ID && q.LINE_ID == validationOtModel.LINE_ID && q.FILTER_TABLE == "SHIPPING_ORDER").OrderBy(n => n.SEQ_NO).ToList();

                if (otruleOFilterOrder == null || otruleOFilterOrder.Count == 0)
                {
                    otruleOFilterOrder = new List<validation_ot_rule_o_filter>();
                }

                if (otruleOFilterOrder.Count > 0)
                {
                    // Wrapping the single order in a list lets the generated condition string run
                    // as a Where. Any() is then true exactly when this one order satisfies it.
                    var modellist = new List<ShippingOrderEditDTO>();
                    modellist.Add(orderDto);
                    orderIsExist = otruleOFilterOrder.Select(ruleItem => new RuleSetValue
                    {
                        FiledValue = ruleItem.FILTER_FIELD,
                        Group = ruleItem.GROUP,
                        Logic = ruleItem.LOGIC,
                        Op = ruleItem.OPERATOR,
                        Val = ruleItem.FILTER_VALUE,
                        SortId = DataConver.GetInt(ruleItem.LINE_ID)
                    }).ToList();

                    var whereSql = GetFilterSql(orderIsExist);
                    orderFilterResult = modellist.Where(whereSql).ToList().Any();
                }
                else
                {
                    // A group with no filters places no restriction and counts as passed.
                    orderFilterResult = true;
                }

                // Detail-level filters are the SHIPPING_ORDER_DETAIL rows of the same rule line.
                otruleOFilterDetail = otruleOFilter.Where(q => q.VALIDATION_OT_RULE_ID == validationOtModel.VALIDATION_OT_RULE_ID && q.LINE_ID == validationOtModel.LINE_ID && q.FILTER_TABLE == "SHIPPING_ORDER_DETAIL").OrderBy(n => n.SEQ_NO).ToList();

                if (otruleOFilterDetail == null || otruleOFilterDetail.Count == 0)
                {
                    otruleOFilterDetail = new List<validation_ot_rule_o_filter>();
                }

                if (otruleOFilterDetail.Count > 0)
                {
                    var modellist = new List<ShippingOrderDetailEditDTO>();
                    // The detail DTO merges the detail with its lot and UDF rows, so filters can
                    // refer to fields from any of them.
                    modellist.Add(BuildDetailEditDto(detailModel, unity));
                    orderDetailIsExist = otruleOFilterDetail.Select(ruleItem => new RuleSetValue
                    {
                        FiledValue = ruleItem.FILTER_FIELD,
                        Group = ruleItem.GROUP,
                        Logic = ruleItem.LOGIC,
                        Op = ruleItem.OPERATOR,
                        Val = ruleItem.FILTER_VALUE,
                        SortId = DataConver.GetInt(ruleItem.LINE_ID)
                    }).ToList();

                    var whereSql = GetFilterSql(orderDetailIsExist);
                    orderDetailFilterResult = modellist.Where(whereSql).ToList().Any();
                }
                else
                {
                    orderDetailFilterResult = true;
                }

                // SKU filters are not split by table; every SKU filter of this rule line is
                // applied together.
                otruleSkuFilterRule = otruleSkuFilter.Where(q => q.VALIDATION_OT_RULE_ID == validationOtModel.VALIDATION_OT_RULE_ID && q.LINE_ID == validationOtModel.LINE_ID).OrderBy(n => n.SEQ_NO).ToList();

                if (otruleSkuFilterRule == null || otruleSkuFilterRule.Count == 0)
                {
                    otruleSkuFilterRule = new List<validation_ot_rule_sku_filter>();
                }

                if (otruleSkuFilterRule.Count > 0)
                {
                    var modellist = new List<SkuEditDTO>();
                    // The SKU is reloaded from v_sku_list by owner and SKU id and mapped to
                    // SkuEditDTO, so filter fields are matched against that view's columns.
                    var skuModelNew = crudBase.Get<v_sku_list>(g => g.OWNER_ID == skuModel.OWNER_ID && g.SKU_ID == skuModel.SKU_ID,false);
                    var dto = WmsAutoMapper.Mapper.Map<v_sku_list, SkuEditDTO>(skuModelNew, new SkuEditDTO());
                    modellist.Add(dto);
                    var tableName = otruleSkuFilterRule.First().FILTER_TABLE;
                    skuIsExist = otruleSkuFilterRule.Select(ruleItem => new RuleSetValue
                    {
                        FiledValue = ruleItem.FILTER_FIELD,
                        Group = ruleItem.GROUP,
                        Logic = ruleItem.LOGIC,
                        Op = ruleItem.OPERATOR,
                        Val = ruleItem.FILTER_VALUE,
                        SortId = DataConver.GetInt(ruleItem.LINE_ID)
                    }).ToList();

                    var whereSql = GetFilterSql(skuIsExist);
                    skuFilterResult = modellist.Where(whereSql).ToList().Any();
                }
                else
                {
                    skuFilterResult = true;
                }

                // A line matches only when all three groups pass. The first matching line in list
                // order decides the result, and later lines are not examined.
                if (orderFilterResult && orderDetailFilterResult && skuFilterResult)
                {
                    if (isDisableModel)
                    {
                        //检验参数规则是否存在数据
                        CheckValidationIsDisableFilterExist(otruleOFilterOrder, otruleOFilterDetail, otruleSkuFilterRule);

                        //检验模版日志是否存在数据
                        CheckValidationTemplateExist(validationOtModel.TEMPLATE_MSG);

                        // The template is filled once for each non-empty group and the results are
                        // concatenated. For example, if order and SKU filters both exist, the
                        // message holds two filled copies of the template, with table names
                        // SHIPPING_ORDER and the SKU filter's table.
                        string TemplateMessage = string.Empty;
                        if (!orderIsExist.IsEmpty())
                        {                            
                            TemplateMessage += CommonMethod.ConstraintsErrTemplateReplace(orderIsExist, validationOtModel.TEMPLATE_MSG, "SHIPPING_ORDER", constraintsExcuteModel);
                        }

                        if (!orderDetailIsExist.IsEmpty())
                        {
                            TemplateMessage += CommonMethod.ConstraintsErrTemplateReplace(orderDetailIsExist, validationOtModel.TEMPLATE_MSG, "SHIPPING_ORDER_DETAIL", constraintsExcuteModel);
                        }

                        if (!skuIsExist.IsEmpty())
                        {
                            var Tablename = otruleSkuFilterRule.First().FILTER_TABLE;
                            TemplateMessage += CommonMethod.ConstraintsErrTemplateReplace(skuIsExist, validationOtModel.TEMPLATE_MSG, Tablename, constraintsExcuteModel);
                        }
                        // Throwing here blocks the order; the message lists the conditions it met.
                        throw new BusinessException(TemplateMessage);
                    }else
                    {
                        // For a non-forbidden line, the matched line is returned so the caller can
                        // apply its constraint.
                        return validationOtModel;
                    }
                    
                }
            }
            // No rule line matched all of its groups.
            return null;
        }

        /// <summary>
        /// 是否存在规则参数
        /// </summary>
        /// <param name="orderSettingFilter"></param>
        /// <param name="orderDetailSettingFilter"></param>
        /// <param name="skusettingfilter"></param>
        private void CheckValidationIsDisableFilterExist(List<validation_ot_rule_o_filter> orderSettingFilter, List<validation_ot_rule_o_filter> orderDetailSettingFilter, List<validation_ot_rule_sku_filter> skusettingfilter)
        {
            // Throws only when all three lists are empty; any one non-empty group is enough.
            if (orderSettingFilter.IsEmpty()
                && orderDetailSettingFilter.IsEmpty()
                && skusettingfilter.IsEmpty())
            {
                throw new BusinessException(C.R("CONSTRAINTS_EXCUTE_MODEL：为禁止，不能约束条件不能为空"));
            }
        }


        /// <summary>
        /// 检验模版日志是否存在
        /// </summary>
        /// <param name="templateMsg"></param>
        private void CheckValidationTemplateExist(string templateMsg)
        {
            // A forbidden line needs a template, because the error message is built from it.
            if (string.IsNullOrEmpty(templateMsg))
            {
                throw new BusinessException(C.R("TEMPLATE_MSG:不能为空"));
            }
        }
        #endregion

        #region 业务缓存方式传入数据
        /// <summary>
        /// 设置分配规则缓存
        /// </summary>
        /// <param name="cacheRuleInfo"></param>
        public void SetRuleData(CacheRuleInfo cacheRuleInfo)
        {
            // Once set, rule lookups in PublicAllocateFunc and AllocateSkuFilter use this cache
            // instead of CacheMethod or the repository. Passing null restores the fallback.
            this._cacheRuleInfo = cacheRuleInfo;
        }

        /// <summary>
        /// 业务传入货主缓存
        /// </summary>
        public void SetOwnerData(CacheOwnerInfo ownerData)
        {
            // Stores the owner cache on this instance for later calls.
            this._cacheOwnerInfo = ownerData;
        }

        /// <summary>
        /// 设置关联信息
        /// </summary>
        /// <param name="relatedData"></param>
        public void SetRelatedData(ShippingOrderRelatedData relatedData)
        {
            // Stores the caller's related order data on this instance for later calls.
            this._relatedData = relatedData;
        }
        #endregion

        #region 分配

        /// <summary>
        ///  出库提交分配 用订单过滤sql来查订单
        /// </summary>
        /// <param name="ALLOCATE_RULE_ID"></param>
        /// <param name="allocateData"></param>
        /// <param name="SurplusQty"></param>
        /// <param name="unity"></param>
        /// <param name="_unitofWork"></param>
        /// <param name="userID"></param>
        /// <param name="waveTempId">波次分配传入波次模板</param>
        /// <param name="execstep">波次分配时存ExecStep</param>
        /// <param name="skuId">发分配时跳出，提示指定订单不满足分配规则，发分配时可查出当前分配的订单的sku</param>
        /// <param name="skuIds">跳单逻辑，查询Lockqty=QTY的sku ids,只修改锁定数量不为0的数据</param>
        public object PublicAllocateFunc(string ALLOCATE_RULE_ID, object allocateData, decimal SurplusQty, IWmsWorkContext unity, UnitOfWork<Model.Models.scmwmsContext> _unitofWork,
            string userID = "", Dictionary<string, List<string>> dicLogBusinessList = null, string busID = "", string waveTempId = "", string execstep = "Allocate", string skuId = null, List<string> skuIds = null,string customsSqlWhere = null)
        {
            // Owner and order id are read from the untyped allocation data. The finance check
            // below runs only when both values are present.
            var owner = CommonMethod.GetModelFieldValue(allocateData, "OWNER_ID", false);
            var shippingOrderId = CommonMethod.GetModelFieldValue(allocateData, "SHIPPING_ORDER_ID", false);

            // 判断是否允许分配
            if (!string.IsNullOrEmpty(owner) && !string.IsNullOrEmpty(shippingOrderId))
            {
                // Step "10" is the allocation step of the logistics finance check.
                var flag = CheckLogisticsFinance(owner, shippingOrderId, "10", unity);
                if (!flag)
                {
                    var mst = string.Format(C.R("Outbound_000119"), owner);
                    // The failure message is recorded in dicLogBusinessList under busID before
                    // throwing. Reaching this line therefore needs a non-null dictionary that
                    // already holds busID.
                    dicLogBusinessList[busID].Add(mst);
                    throw new BusinessException(mst);
                }
            }

            if (string.IsNullOrEmpty(ALLOCATE_RULE_ID))
            {
                // When a SKU id is supplied, the error names that SKU; otherwise a generic message
                // is used.
                if (!string.IsNullOrEmpty(skuId))
                {
                    throw new BusinessException(string.Format(C.R("{0}[{1}]分配规则ID不能为空"), C.R("SKU_ID"), skuId));
                }
                else
                {
                    throw new BusinessException(C.R("Outbound_000120"));
                }
            }

            // The rule comes from the instance cache when SetRuleData was called, otherwise from
            // CacheMethod.
            var rule = this._cacheRuleInfo == null ? CacheMethod.GetAllocateRule(ALLOCATE_RULE_ID, unity) : this._cacheRuleInfo.GetAllocateRule(ALLOCATE_RULE_ID);
            object obj;
            // Only a rule that exists and has IS_ACTIVE exactly "Y" allocates; anything else
            // raises Outbound_000121.
            if (rule != null && rule.IS_ACTIVE.Equals("Y"))
            {
                try
                {
                    //调用分配明细
                    obj = this.AllocateDetailMethod(ALLOCATE_RULE_ID, allocateData, SurplusQty,
                        unity, _unitofWork, userID, dicLogBusinessList, busID, waveTempId, execstep, skuId, null, skuIds,true,customsSqlWhere);
                }
                catch (Exception ex)
                {
                    // Failures from the detail allocation are logged and then rethrown, so the
                    // caller still sees them.
                    LogEx.LogError(ex);
                    throw ex;
                }
            }
            else
            {
                throw new BusinessException(C.R("Outbound_000121"));
            }

            return obj;
        }
        /// <summary>
        /// 分配轮换规则（SKU的场地库区库位）
        /// </summary>
        public Dictionary<allocate_rule_detail, List<rotation_rule_detail>> AllocateRotationRuleDetails { get; set; }

        #endregion

        /// <summary>
        /// Tests one shipping detail row against the SKU filters of one allocation rule line. The
        /// result is true when the rule line has no filters or when the row satisfies them. It is
        /// false when the row does not match or when building or evaluating the condition throws.
        /// </summary>
        public bool AllocateSkuFilter(IWmsWorkContext unity, allocate_rule_detail allocateModel, v_shipping_detail_list model)
        {
            try
            {
                var allocateRuleSkuFilterRespository = unity.Resolve<CrudRepository<allocate_rule_sku_filter>>();
                // Filters come from the rule cache when it is set, otherwise from the repository
                // by rule id and line id.
                var skuFilters = _cacheRuleInfo != null ? _cacheRuleInfo.GetAllocateRuleSkuFilters(allocateModel.ALLOCATE_RULE_ID, allocateModel.LINE_ID) :
                    allocateRuleSkuFilterRespository.GetByQuery(q => q.ALLOCATE_RULE_ID == allocateModel.ALLOCATE_RULE_ID && q.LINE_ID == allocateModel.LINE_ID);
                if (skuFilters == null || skuFilters.Count == 0)
                    return true;
                // Operator NOTIN is rewritten to NI before the condition is built; every other
                // operator passes through unchanged.
                StringBuilder stringBuilder = QtRuleSet.BuildSqlWhereByRule(skuFilters.Select(s => new RuleSetValue
                {
                    SortId = Convert.ToInt32(s.LINE_ID),
                    FiledValue = s.FILTER_FIELD,
                    Group = s.GROUP,
                    Logic = s.LOGIC,
                    Op = "NOTIN".Equals(s.OPERATOR) ? "NI" : s.OPERATOR,
                    Val = s.FILTER_VALUE
                }).ToList());
                // The whole condition is wrapped in parentheses and evaluated against a
                // one-element list of the row.
                return new List<v_shipping_detail_list> { model }.Where(string.Format("({0})", stringBuilder)).Any();
            }
            catch (Exception e)
            {
                // Any error, such as a filter naming a field the view lacks, is logged as info and
                // treated as no match. The rule line is skipped rather than failing the
                // allocation.
                LogEx.LogInfo(string.Format("AllocateSkuFilter约束设置[{0},{1}]有误:{2},{3}", allocateModel?.ALLOCATE_RULE_ID, allocateModel?.LINE_ID, model?.SHIPPING_ORDER_ID, e.Message));
                return false;
            }
        }

        /// <summary>
        /// Builds the DTO that detail-level validation filters are evaluated against.
        /// </summary>
        private ShippingOrderDetailEditDTO BuildDetailEditDto(shipping_order_detail detailModel, IWmsWorkContext unity)
		{
			CrudRepositoryBase resolve = unity.Resolve<CrudRepositoryBase>();
			ShippingOrderDetailEditDTO shippingOrderDetailEditDTO = new ShippingOrderDetailEditDTO();
			// A missing detail or a LINE_ID of zero or less yields an empty DTO, so detail filters
			// are tested against default values.
			if (detailModel == null || detailModel.LINE_ID <= 0m)
			{
				return shippingOrderDetailEditDTO;
			}
			// Lot and UDF rows share the detail's composite key of order id and line id.
			shipping_detail_lot shipping_detail_lot = resolve.GetByID<shipping_detail_lot>(new object[] { detailModel.SHIPPING_ORDER_ID, detailModel.LINE_ID });
			shipping_detail_udf shipping_detail_udf = resolve.GetByID<shipping_detail_udf>(new object[] { detailModel.SHIPPING_ORDER_ID, detailModel.LINE_ID });
			// Mapping runs in the order detail, lot, UDF into the same DTO, so a member filled by
			// a later map overwrites one filled earlier.
			WmsAutoMapper.Mapper.Map(detailModel, shippingOrderDetailEditDTO);
			WmsAutoMapper.Mapper.Map(shipping_detail_lot, shippingOrderDetailEditDTO);
			WmsAutoMapper.Mapper.Map(shipping_detail_udf, shippingOrderDetailEditDTO);
			return shippingOrderDetailEditDTO;
		}

        /// <summary>
        /// 物流财务校验 (step "10" allocating, "20" shipping the order): only an owner run under logistics finance
        /// (owner.IS_LOGISTICS_FINANCE "Y") is checked - its receivables not yet settled on a statement (no STATEMENT_ID)
        /// must stay within its CREDIT_LIMIT; any other owner passes.
        /// </summary>
        public bool CheckLogisticsFinance(string ownerId, string shippingOrderId, string step, IWmsWorkContext unity)
        {
            var repo = unity.Resolve<CrudRepositoryBase>();
            var owner = repo.GetByID<owner>(ownerId);
            // An unknown owner, or one not under logistics finance, is never blocked.
            if (owner == null || owner.IS_LOGISTICS_FINANCE != "Y")
            {
                return true;
            }
            // Open receivables are those without a statement id, either null or empty. With no
            // such rows the sum is null and becomes 0.
            var openCharge = repo.GetQueryableByQuery<billing_receivable>(r => r.OWNER_ID == ownerId && (r.STATEMENT_ID == null || r.STATEMENT_ID == ""))
                .Sum(r => r.TOTAL_RECEIVABLE_CHARGE) ?? 0;
            // A missing credit limit counts as 0, so any positive open charge fails. For example,
            // a limit of 5000 with open charges of 3000 and 2500 sums to 5500 and returns false.
            return openCharge <= owner.CREDIT_LIMIT.GetValueOrDefault();
        }

        /// <summary>
        /// 更新在途单流程: the in-transit order's status row of that step (shipping_intransit_status.STATUS, one row per
        /// IntransitStatus code) is marked done now by the current user; with isReturn (the step is taken back) its execution
        /// is cleared. The caller commits.
        /// </summary>
        public void UpdateShippingIntransitProcess(string intransitId, int status, IWmsWorkContext unity, bool isReturn)
        {
            var repo = unity.Resolve<CrudRepository<shipping_intransit_status>>();
            // Every status row with this intransit id and status code is updated, not just the
            // first one.
            foreach (var step in repo.GetByQuery(n => n.INTRANSIT_ID == intransitId && n.STATUS == status))
            {
                // The executor is the logged-in user's id, or null when there is no session user.
                step.EXECUTE_BY = isReturn ? null : Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser()?.UserID;
                // An existing begin time is kept and only a missing one is set to now, so repeated
                // calls move just the end time. A return clears all three fields.
                step.EXECUTE_B_DATE = isReturn ? null : step.EXECUTE_B_DATE ?? DateTime.Now;
                step.EXECUTE_E_DATE = isReturn ? null : DateTime.Now;
                repo.Update(step);
            }
        }
    }
}
