/*
 * Builds the selection conditions and per-row quantities that concrete replenishment-template
 * executors rely on. Init stores a template and its preview rows, clears the cached location flag
 * and builds templateWhere. templateWhere is a chain of " AND ..." SQL fragments taken from the
 * template's own fields and its SKU, location and lot filter rows, all loaded through repo.
 * CalcPreViews, which runs after Init because it reads template and PreViewDTOs, sorts each
 * preview row into excludeDtos or repDtos or neither, using the owner's SKU replenishment lines
 * and InvFunction queries. Subclasses supply CalcPreView, IsNeedRep and GetRepInvs on top of this
 * shared state.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.Framework;
using Quantum.FrameWork.Database;
using Quantum.FrameWorkCore.DateTimeExtension;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExtensionMethods;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Model;
using SCM.WMS7.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Dynamic;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System.Text;
using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.Service.Inv.ReplenishmentTemplate
{
    /// <summary>
    /// Holds per-template state between Init and the calls that follow it, so one instance serves
    /// one template at a time.
    /// </summary>
    public abstract class ReplenishmentTemplateExecBase : IReplenishmentTemplateExec
    {
        /// <summary>
        /// Resolves InvFunction in CalcPreViews and is passed to each quantity query.
        /// </summary>
        protected readonly IWmsWorkContext unity;
        /// <summary>
        /// Loads the template's SKU, location and lot filter rows in GetTemplateWhere.
        /// </summary>
        protected readonly CrudRepositoryBase repo;
        /// <summary>
        /// Supplies each row's SKU replenishment lines in CalcPreViews.
        /// </summary>
        protected readonly CacheOwnerInfo ownerInfo;

        protected readonly ISkuPackService skuPackService;
        protected readonly InvInfoService invInfoService;
        /// <summary>
        /// Stays null until Init; GetTemplateWhere and CalcPreViews both dereference it.
        /// </summary>
        protected SCM.WMS7.Model.Models.replenishment_template template = null;
        //本次预生成的预览记录
        private List<ReplenishmentPreViewDTO> preViewDTOs = null;
        /// <summary>
        /// Null means not yet worked out for the current rows; Init sets it back to null.
        /// </summary>
        private bool? isAllAssignLoc = null;

        protected ReplenishmentTemplateExecBase(
              IWmsWorkContext unity, CrudRepositoryBase repo, CacheOwnerInfo ownerInfo,
              ISkuPackService skuPackService, InvInfoService invInfoService)
        {
            this.unity = unity;
            this.repo = repo;
            this.ownerInfo = ownerInfo;
            this.skuPackService = skuPackService;
            this.invInfoService = invInfoService;
        }

        /// <summary>
        /// True only when every preview row has a non-empty LOC; an empty row list gives true
        /// because Any finds nothing. It is computed on the first read after each Init and reused
        /// until the next Init.
        /// </summary>
        protected bool IsAllAssignLoc
        {
            get
            {
                if (isAllAssignLoc == null)
                {
                    SetIsAllAssignLoc();
                }
                return isAllAssignLoc.Value;
            }
        }

        protected List<ReplenishmentPreViewDTO> PreViewDTOs { get => preViewDTOs; }
        /// <summary>
        /// Either empty or one or more fragments that each start with " AND ", so callers can
        /// append it straight after an existing condition.
        /// </summary>
        protected string templateWhere;

        /// <summary>
        /// The template must be assigned before GetTemplateWhere runs, because that method reads
        /// the template's id and properties. Resetting the flag makes the next read of
        /// IsAllAssignLoc look at the new row list rather than the previous one.
        /// </summary>
        public virtual void Init(SCM.WMS7.Model.Models.replenishment_template template,
            List<ReplenishmentPreViewDTO> preViewDTOs)
        {
            this.template = template;
            this.preViewDTOs = preViewDTOs;
            this.isAllAssignLoc = null;
            // Runs three filter queries and logs the resulting text on every Init.
            this.templateWhere = GetTemplateWhere();
        }

        /// <summary>
        /// 补货预览计算
        /// </summary>
        /// <returns></returns>
        public abstract ReplenishmentPreViewDTO CalcPreView(ReplenishmentPreViewDTO replenishmentPreViewDTO);

        /// <summary>The preview rows set aside for PreViewReplenishment's own per-line calculation (CalcPreView answers null).</summary>
        protected HashSet<ReplenishmentPreViewDTO> excludeDtos;

        /// <summary>The preview rows to replenish, with their quantities (IsNeedRep); their stock is cached for the tasks.</summary>
        protected HashSet<ReplenishmentPreViewDTO> repDtos;

        /// <summary>
        /// Works out the template's preview rows before their stock is cached (both executors' Init call it), as
        /// PreViewReplenishment's per-line calculation does for a location: the target location's stock and open tasks
        /// against its SKU replenishment line (InvFunction.GetRepQtySerachRes; when the target has nothing available after
        /// its tasks, the task-quantity form, and the target counts as empty). A row with a quantity to move - or, under fill
        /// mode "20", one below its minimum, with 0 - is to be replenished (repDtos) with its target's available, task and
        /// replenishment quantities; a row with nothing to move is left out of both sets (not replenished). A row whose
        /// replenishment line is missing or inactive is set aside (excludeDtos). In ORDER mode the demand is that of the
        /// rows' own orders (the orders the template's order condition selected).
        /// </summary>
        protected void CalcPreViews()
        {
            // Fresh sets on each call, so rows from an earlier template or call never carry over.
            excludeDtos = new HashSet<ReplenishmentPreViewDTO>();
            repDtos = new HashSet<ReplenishmentPreViewDTO>();
            var function = unity.Resolve<InvFunction>();
            var logList = new List<string>();
            // Distinct, non-empty order ids of the current rows; rows without an order id add
            // nothing.
            var orderIds = PreViewDTOs.Where(n => !string.IsNullOrEmpty(n.SHIPPING_ORDER_ID)).Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
            // The mode is trimmed and upper-cased, so " order " also matches; a null mode or no
            // order ids gives an empty restriction. Example: ids A1 and B'2 give " AND
            // SHIPPING_ORDER.SHIPPING_ORDER_ID IN ('A1','B''2') ".
            var orderWhere = template.REPLENISHMENT_MODE?.Trim().ToUpper() == "ORDER" && orderIds.Count > 0
                ? $" AND SHIPPING_ORDER.SHIPPING_ORDER_ID IN ('{string.Join("','", orderIds.Select(EscapeSqlValue))}') "
                : "";
            foreach (var dto in PreViewDTOs)
            {
                // Uses the row's SKU owner when it has one, otherwise the row owner. Only the line
                // with the row's SKU_REP_LINE_ID that is also marked active "Y" counts.
                var skuRep = ownerInfo.GetSkuReplenishment(dto.SKU_OWNER_ID ?? dto.OWNER_ID, dto.SKU_ID).FirstOrDefault(n => n.LINE_ID == dto.SKU_REP_LINE_ID && n.IS_ACTIVE == "Y");
                if (skuRep == null)
                {
                    excludeDtos.Add(dto);
                    continue;
                }
                // Only the first returned line is used.
                var result = function.GetRepQtySerachRes(unity, skuRep, template, dto.OWNER_ID, orderWhere, logList).FirstOrDefault();
                // Example: available 10 with 10 already on tasks gives 0, so the target counts as
                // not available and the second query runs.
                var targetAvailable = result != null && !(result.TO_AVAILABLE_QTY - result.REP_TASK_QTY <= 0);
                if (!targetAvailable)
                {
                    // When this query also returns nothing, the row is added to neither set.
                    result = function.GetRepQtySerachRes(unity, skuRep, template, dto.OWNER_ID, orderWhere, logList, true).FirstOrDefault();
                }
                if (result == null)
                {
                    continue;
                }
                // A zero or negative quantity drops the row unless fill mode is "20" and the line
                // reports IS_LOW_MIN "Y". In that case the row is kept with both quantities forced
                // to 0.
                if (CommonMethod.GetDecValue(result.REP_QTY) <= 0)
                {
                    if (template.REPLENISHMENT_FILL_MODE != "20" || result.IS_LOW_MIN != "Y")
                    {
                        continue;
                    }
                    result.REP_QTY = 0;
                    result.REP_TASK_QTY = 0;
                }
                // The task and replenishment quantities come from each other's columns, as the per-line calculation fills them.
                dto.AVAILABLE_QTY = targetAvailable ? CommonMethod.GetDecValue(result.TO_AVAILABLE_QTY) : 0;
                // Example: a result with REP_QTY 5 and REP_TASK_QTY 8 sets the row's REP_TASK_QTY
                // to 5 and REP_QTY to 8.
                dto.REP_TASK_QTY = CommonMethod.GetDecValue(result.REP_QTY);
                dto.REP_QTY = CommonMethod.GetDecValue(result.REP_TASK_QTY);
                repDtos.Add(dto);
            }
        }
        /// <summary>
        /// sku是否需要需要补货
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        public abstract bool IsNeedRep(ReplenishmentPreViewDTO result);
        /// <summary>
        /// 还原库存
        /// </summary>
        /// <param name="replenishmentPreViewDTO"></param>
        /// <returns></returns>
        public abstract List<ReplenishmentRenturnInv> GetRepInvs(ReplenishmentPreViewDTO replenishmentPreViewDTO);
        /// <summary>
        /// Reads preViewDTOs directly, so it depends on Init having run first.
        /// </summary>
        private void SetIsAllAssignLoc()
        {
            isAllAssignLoc = !this.preViewDTOs.Any(n => string.IsNullOrEmpty(n.LOC));
        }

        #region where

        /// <summary>
        /// 产生模板约束脚本
        /// </summary>
        /// <returns></returns>
        private string GetTemplateWhere()
        {
            // Every filter query and every clause below is scoped to this one template id.
            var Reptemplateid = template.REPLENISHMENT_TEMPLATE_ID;
            //补货模板sku过滤
            List<SCM.WMS7.Model.Models.replenishment_sku_filter> repskuModelList = this.repo.GetByQuery<SCM.WMS7.Model.Models.replenishment_sku_filter>(q => q.REPLENISHMENT_TEMPLATE_ID == Reptemplateid).ToList();
            //补货模板库位过滤
            List<SCM.WMS7.Model.Models.replenishment_location_filter> replocModelList = this.repo.GetByQuery<SCM.WMS7.Model.Models.replenishment_location_filter>(q => q.REPLENISHMENT_TEMPLATE_ID == Reptemplateid).ToList();
            //补货模板批次属性
            var lotFilters = this.repo.GetByQuery<SCM.WMS7.Model.Models.replenishment_lot_filter>(q => q.REPLENISHMENT_TEMPLATE_ID == Reptemplateid).ToList();
            //isalluse非使用,inv,sku,loc,area,sku_rule
            string strwhere = RenRepSearchWhere<SCM.WMS7.Model.Models.inv_lot_loc_lpn_case>(template, false, true);
            // Each call receives the text built so far, so a column that an earlier table already
            // filtered with IN or NOT IN is not filtered again. The earliest table in the order
            // inventory, SKU, location, area, SKU rule wins.
            strwhere += RenRepSearchWhere<SCM.WMS7.Model.Models.sku>(template, false, true, strwhere);
            strwhere += RenRepSearchWhere<SCM.WMS7.Model.Models.location>(template, false, true, strwhere);
            strwhere += RenRepSearchWhere<SCM.WMS7.Model.Models.area_detail>(template, false, true, strwhere);
            strwhere += RenRepSearchWhere<SCM.WMS7.Model.Models.sku_rule>(template, false, true, strwhere);
            // SKU, location and lot filter clauses are appended without that duplicate check.
            strwhere += RenRepSkuFilterWhere(repskuModelList);
            strwhere += RenRepLocFilterWhere(replocModelList);
            strwhere += GenerateReplenishmentTemplateLotFilterWhere(lotFilters, this.template);
            LogEx.LogInfo("补货模板约束脚本：" + strwhere);
            return strwhere;
        }

        /// <summary>
        /// 转义sql字符串值
        /// </summary>
        private static string EscapeSqlValue(object value)
        {
            // Doubles backslashes and single quotes, so O'Neil becomes O''Neil. A null value
            // returns null, which an interpolated string writes as nothing.
            return value?.ToString().Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// 生成过滤行的表名.字段名
        /// </summary>
        private static string FilterColumn(string table, string field)
        {
            // Names made only of letters, digits and underscores pass; anything else throws, which
            // stops Init for this template.
            if (!IsSqlIdentifier(table) || !IsSqlIdentifier(field))
            {
                throw new ArgumentException($"补货模板过滤字段无效：{table}.{field}");
            }
            return $"{table}.{field}";
        }

        private static bool IsSqlIdentifier(string name)
        {
            return !string.IsNullOrEmpty(name) && name.All(c => char.IsLetterOrDigit(c) || c == '_');
        }

        /// <summary>
        /// 产生补货模板广泛的输入框属性选择器的sql
        /// IsOrderWhere补货模板的生成单限制多选输入框
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="RepModel"></param>
        /// <param name="Isnull">当没有值时，是否认为条件成立</param>
        /// <returns>返回数组</returns>
        private string RenRepSearchWhere<T>(SCM.WMS7.Model.Models.replenishment_template RepModel, bool IsOrderWhere = false, bool Isnull = false, string upserchwhere = "")
        {
            // Without a template or template id, no condition is produced.
            if (RepModel == null || string.IsNullOrEmpty(RepModel.REPLENISHMENT_TEMPLATE_ID))
            {
                return "";
            }
            // Every public property of the template is a candidate, except the control and audit
            // fields in ExcludeInfo.
            var repallInfoModelText = typeof(SCM.WMS7.Model.Models.replenishment_template).GetProperties().ToList();
            List<string> ExcludeInfo = new List<string> { "WH_ID", "REPLENISHMENT_TEMPLATE_ID", "REPLENISHMENT_TEMPLATE_NAME", "REPLENISHMENT_MODE", "REPLENISHMENT_EXECUTE_MODE", "PRIORITY", "REPLENISHMENT_MAX_COUNT", "REPLENISHMENT_BY", "IS_DELETE_HISTORY_TASK", "IS_ORDER_REP_DEFAULT", "IS_ACTIVE", "CREATED_BY", "CREATED_DATE", "UPDATED_BY", "UPDATED_DATE" };
            List<string> ExcludeOrderInfo = new List<string> { "SHIPPING_ORDER_ID", "WAVE_ID", "ORDER_TYPE_INCLUDES", "ORDER_TYPE_EXCLUDES", "ORDER_STATUS_INCLUDES", "ORDER_STATUS_EXCLUDES", "CUSTOMER_INCLUDES", "CUSTOMER_EXCLUDES", "CARRIER_INCLUDES", "CARRIER_EXCLUDES" };
            var repallInfoModelList = repallInfoModelText.Where(w => !ExcludeInfo.Contains(w.Name)).ToList();
            // With IsOrderWhere the list is replaced by only the order-related fields rather than
            // narrowed further. GetTemplateWhere always passes false.
            if (IsOrderWhere)
            {
                repallInfoModelList = repallInfoModelText.Where(w => ExcludeOrderInfo.Contains(w.Name)).ToList();
            }
            var strwhere = string.Empty;
            // The upper-cased entity type name serves as the table prefix, for example sku becomes
            // SKU.
            var invmodeList = typeof(T).GetProperties().ToList(); string tabname = typeof(T).Name.ToUpper();
            var skipFields = new List<string> { "TRAILER_OWNER", "CUSTOMER_STATUS_SC" };//这几个字段暂时无法筛选和无意义,不过滤
            foreach (PropertyInfo item in repallInfoModelList)
            {
                // A field such as X_INCLUDES matches every property of T whose name contains X.
                // When several match, the first one containing "_ID" is used, and if none does, no
                // clause is added.
                if (item.Name.Contains("_INCLUDES"))
                {
                    var value = item.GetValue(RepModel, null);
                    if (value != null && !string.IsNullOrWhiteSpace(value.ToString()))
                    {
                        var fparray = invmodeList.Where(f => f.Name.Contains(item.Name.Replace("_INCLUDES", ""))).ToList();
                        PropertyInfo fp = fparray.FirstOrDefault();
                        if (fparray.Count > 1)
                        {
                            fp = fparray.FirstOrDefault(f => f.Name.Contains("_ID"));
                        }
                        // Skipped when an earlier table's text already has ".FIELD IN" for the
                        // same field name.
                        if (fp != null && !skipFields.Contains(fp.Name) && !upserchwhere.Contains($".{fp.Name} IN"))
                        {
                            // Empty items are dropped, so "A,,B," gives IN ('A','B').
                            var strrderValue = value.ToString().Split(',', StringSplitOptions.RemoveEmptyEntries).ToArray();
                            strwhere += $" AND {tabname}.{fp.Name} IN ('{string.Join("','", strrderValue.Select(EscapeSqlValue))}')";
                        }
                    }
                    continue;
                }
                if (item.Name.Contains("_EXCLUDES"))
                {
                    var value = item.GetValue(RepModel, null);
                    if (value != null && !string.IsNullOrWhiteSpace(value.ToString()))
                    {
                        var fparray = invmodeList.Where(f => f.Name.Contains(item.Name.Replace("_EXCLUDES", ""))).ToList();
                        PropertyInfo fp = fparray.FirstOrDefault();
                        if (fparray.Count > 1)
                        {
                            fp = fparray.FirstOrDefault(f => f.Name.Contains("_ID"));
                        }
                        // Checks for ".FIELD NOT IN", so an earlier IN clause on the same field
                        // does not block this exclusion.
                        if (fp != null && !skipFields.Contains(fp.Name) && !upserchwhere.Contains($".{fp.Name} NOT IN"))
                        {
                            var strrderValue = value.ToString().Split(',', StringSplitOptions.RemoveEmptyEntries).ToArray();
                            // GetTemplateWhere passes true, which lets rows whose column is NULL
                            // through. A bare NOT IN would reject them, because comparing NULL is
                            // never true in SQL.
                            if (Isnull)
                            {
                                strwhere += $" AND ({tabname}.{fp.Name} IS NULL OR {tabname}.{fp.Name} NOT IN ('{string.Join("','", strrderValue.Select(EscapeSqlValue))}'))";
                            }
                            else
                            {
                                strwhere += $" AND {tabname}.{fp.Name} NOT IN ('{string.Join("','", strrderValue.Select(EscapeSqlValue))}')";
                            }
                        }
                    }
                    continue;
                }

                // Fields with neither suffix become an IN list over the matching property of T.
                var sourcerValue = item.GetValue(RepModel, null);
                if (sourcerValue != null && !string.IsNullOrWhiteSpace(sourcerValue.ToString()))
                {
                    var gawhere = invmodeList.Where(f => f.Name.Contains(item.Name)).ToList();
                    PropertyInfo garow = gawhere.FirstOrDefault();
                    // When several properties match, the "_ID" pick is then replaced by the
                    // exact-name match. If no property has the exact name, garow becomes null and
                    // no clause is added.
                    if (gawhere.Count > 1)
                    {
                        garow = gawhere.FirstOrDefault(f => f.Name.Contains("_ID"));
                    }
                    if (gawhere.Count > 1)
                    {
                        garow = gawhere.FirstOrDefault(f => f.Name == item.Name);//有些类型的多条都存在例如xxx_LEVEL ,xxx_ID,_NAME
                    }
                    if (garow != null && !skipFields.Contains(garow.Name))
                    {
                        var gasourcearray = sourcerValue.ToString().Split(',', StringSplitOptions.RemoveEmptyEntries).ToArray();
                        if (!upserchwhere.Contains($".{garow.Name} IN"))
                        {
                            strwhere += $" AND {tabname}.{garow.Name} IN ('{string.Join("','", gasourcearray.Select(EscapeSqlValue))}')";
                        }
                    }
                }
            }
            return strwhere;
        }

        /// <summary>
        /// 产生补货模板sku过滤
        /// </summary>
        /// <returns></returns>
        private string RenRepSkuFilterWhere(List<SCM.WMS7.Model.Models.replenishment_sku_filter> repskuModelList)
        {
            if (repskuModelList == null || repskuModelList.Count == 0)
            {
                return "";
            }
            string strsql = string.Empty;
            // Lines are applied in LINE_ID order and all are combined with AND. An operator not
            // listed adds nothing, and every value is compared as a quoted string literal.
            foreach (SCM.WMS7.Model.Models.replenishment_sku_filter repskumodel in repskuModelList.OrderBy(o => o.LINE_ID).ToList())
            {
                var column = FilterColumn(repskumodel.REPLENISHMENT_FILTER_TABLE, repskumodel.REPLENISHMENT_FILTER_FIELD);
                switch (repskumodel.OPERATOR)
                {
                    //是运算
                    case "==":
                        // Example: table T, field F, operator "⊂", value AB gives " AND T.F LIKE
                        // '%AB%' ".
                        strsql += $" AND {column} = '{EscapeSqlValue(repskumodel.REPLENISHMENT_FILTER_VALUE)}' ";
                        break;
                    //不是
                    case "<>":
                        strsql += $" AND {column} <> '{EscapeSqlValue(repskumodel.REPLENISHMENT_FILTER_VALUE)}' ";
                        break;
                    //包含
                    case "⊂":
                        strsql += $" AND {column} LIKE '%{EscapeSqlValue(repskumodel.REPLENISHMENT_FILTER_VALUE)}%' ";
                        break;
                    //不包含
                    case "⊄":
                        strsql += $" AND {column} NOT LIKE '%{EscapeSqlValue(repskumodel.REPLENISHMENT_FILTER_VALUE)}%' ";
                        break;
                    //大于等于
                    case "≥":
                        strsql += $" AND {column} >= '{EscapeSqlValue(repskumodel.REPLENISHMENT_FILTER_VALUE)}' ";
                        break;
                    //小于等于
                    case "≤":
                        strsql += $" AND {column} <= '{EscapeSqlValue(repskumodel.REPLENISHMENT_FILTER_VALUE)}' ";
                        break;
                }
            }

            return strsql;
        }

        /// <summary>
        /// 产生补货模板库位过滤
        /// </summary>
        /// <returns></returns>
        private string RenRepLocFilterWhere(List<SCM.WMS7.Model.Models.replenishment_location_filter> replocModelList)
        {
            if (replocModelList == null || replocModelList.Count == 0)
            {
                return "";
            }
            string strsql = string.Empty;
            // Same rules as the SKU filter: ordered by LINE_ID, checked identifiers, escaped
            // values, and unknown operators ignored.
            foreach (SCM.WMS7.Model.Models.replenishment_location_filter repskumodel in replocModelList.OrderBy(o => o.LINE_ID).ToList())
            {
                var column = FilterColumn(repskumodel.REPLENISHMENT_FILTER_TABLE, repskumodel.REPLENISHMENT_FILTER_FIELD);
                switch (repskumodel.OPERATOR)
                {
                    //是运算
                    case "==":
                        strsql += $" AND {column} = '{EscapeSqlValue(repskumodel.REPLENISHMENT_FILTER_VALUE)}' ";
                        break;
                    //不是
                    case "<>":
                        strsql += $" AND {column} <> '{EscapeSqlValue(repskumodel.REPLENISHMENT_FILTER_VALUE)}' ";
                        break;
                    //包含
                    case "⊂":
                        strsql += $" AND {column} LIKE '%{EscapeSqlValue(repskumodel.REPLENISHMENT_FILTER_VALUE)}%' ";
                        break;
                    //不包含
                    case "⊄":
                        strsql += $" AND {column} NOT LIKE '%{EscapeSqlValue(repskumodel.REPLENISHMENT_FILTER_VALUE)}%' ";
                        break;
                    //大于等于
                    case "≥":
                        strsql += $" AND {column} >= '{EscapeSqlValue(repskumodel.REPLENISHMENT_FILTER_VALUE)}' ";
                        break;
                    //小于等于
                    case "≤":
                        strsql += $" AND {column} <= '{EscapeSqlValue(repskumodel.REPLENISHMENT_FILTER_VALUE)}' ";
                        break;
                }
            }

            return strsql;
        }

        /// <summary>
        /// 生成补货模板批次过滤的sql where
        /// </summary>
        /// <returns></returns>
        private string GenerateReplenishmentTemplateLotFilterWhere(List<SCM.WMS7.Model.Models.replenishment_lot_filter> lotFilters,
    SCM.WMS7.Model.Models.replenishment_template reptemplateModel)
        {
            if (lotFilters == null || lotFilters.Count == 0)
            {
                return "";
            }
            // Only STD and ORDER templates, compared upper-cased, get a lot condition; any other
            // mode returns empty.
            var oldinvisArr = new List<string> { "STD", "ORDER" };
            if (!oldinvisArr.Contains(reptemplateModel.REPLENISHMENT_MODE.ToUpper()))
            {
                return "";
            }
            // Turns the lot filter rows into search items through the framework's dynamic search;
            // when no items result, no condition is added.
            var dynamic = lotFilters
                .ToRuleSetValue(prefix: "REPLENISHMENT_")
                .SelectMany(n => n.AdjustSpecailOp())
                .ToSearchQuery().Items;
            if (dynamic == null || !dynamic.Any())
            {
                return "";
            }
            StringBuilder where = new StringBuilder();
            where.Append(new SearchParameters
            {
                QueryModel = new QueryModel
                {
                    Items = dynamic
                }
            }.GetSqlWhere());

            // Wrapped with a leading " AND " and a trailing space so it joins the other fragments
            // the same way they do.
            return " AND " + where.ToString() + " ";

        }



        #endregion
    }
}
