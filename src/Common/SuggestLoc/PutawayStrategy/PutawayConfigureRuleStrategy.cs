/*
 * Builds the candidate location list for a rule-driven putaway strategy by rewriting the
 * strategy's SQL text and running it. The rule's parameter rows become AND clauses, with values
 * read by reflection from the request's receipt history, receipt line, receipt, SKU or SKU rule,
 * and these fill the SQL's parameter placeholders. The base location condition, the rule's
 * constraint SQL and any caller filter then fill RULE_PARAMETER, and active sort rows add an ORDER
 * BY. The result is the query's ids, or the ids locData already holds. STRATEGY_SQL is rewritten
 * in place on the Strategy object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

using System.Data;

using Quantum.FrameWorkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore.DbEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.War.ExcelEx;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI.ControlEx;
using Quantum.FrameWorkCore.Validate;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Date;
using Quantum.FrameWorkCore.DBContext;

using SCM.WMS7.Model;
using SCM.WMS7.Common.Model;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.Contract.WebWork.IService;
using SCM.Contract.WebWork;

using Quantum.Framework.Core.Container;
using SCM.Contract.TMS7;
using SCM.Contract.WMS7;
using SCM.Contract.Configration;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.Context;
using SCM.WMS7.Service.Common.PutawayItem;
using Dapper;

using Newtonsoft.Json;
using SCM.WMS7.Common.Model.PutawayConfig;
using AutoMapper;
using SCM.WMS7.DTO.PutawayConfig;
using Quantum.FrameWorkCore.Time;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.PutawayLoc.LocCollect;
using Quantum.FrameWorkCore.WebUI;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Service.Common.SuggestLoc.PutawayStrategy
{
    /// <summary>
    /// 基于配置规则策略
    /// </summary>
    public class PutawayConfigureRuleStrategy : PutawayStrategyBase
    {
        /// <summary>
        /// Holds located ids for the final SQL; BuildLoc runs the query itself only when this holds
        /// none after Init.
        /// </summary>
        IPutawayConfigureRuleLocData locData;

        public PutawayConfigureRuleStrategy(IWmsWorkContext unity) : base(unity)
        {
            locData = unity.Resolve<IPutawayConfigureRuleLocData>();
        }
        public override List<string> BuildLoc(SuggestLocRequestDTO request)
        {
            // The receipt is registered with RelatedData before the receipt, line and history
            // lookups below read from it.
            RelatedData.Register(request.ReceiptId);
            string name = string.Empty;
            string columnName = string.Empty;
            //处理规则参数信息 
            var lstRuleParameter = aini.GetQueryableByQuery<putaway_rule_paras_detail>(n => n.PUTAWAY_RULE_ID == Rule.PUTAWAY_RULE_ID
         && n.PTD_LINE_ID == Rule.LINE_ID).AsNoTracking().OrderBy(n => n.PARAMETER).ToList();
            // Rows are sorted by PARAMETER, so rows sharing a placeholder sit next to each other;
            // name gathers their clauses and columnName is the placeholder they fill. Example: @P1
            // has rows A and B, then @P2 has row C. Row C sees the placeholder change, writes "
            // AND A… AND B…" over @P1 and starts a new group. The last group, @P2, is written
            // after the loop.
            foreach (var item in lstRuleParameter)
            {
                if (string.IsNullOrEmpty(name))
                {
                    columnName = item.PARAMETER;
                }
                if (!string.IsNullOrEmpty(name) && !item.PARAMETER.Equals(columnName))
                {
                    Strategy.STRATEGY_SQL = Strategy.STRATEGY_SQL.Replace(columnName, name);
                    name = string.Empty;
                    columnName = item.PARAMETER;
                }

                string value = string.Empty;
                PropertyInfo info = null;
                object infoValue = null;
                // OWNER_ID and SKU_ID are always read from the SKU record, whatever VALUE_TABLE
                // says. The rows are loaded untracked, so this change stays in memory.
                if (item.VALUE_FIELD == "OWNER_ID" || item.VALUE_FIELD == "SKU_ID")
                {
                    item.VALUE_TABLE = "SKU";
                }
                // Each case leaves value empty when its source is missing or the field is null,
                // and an unknown VALUE_TABLE does the same. The clause at the end of the loop is
                // added either way.
                switch (item.VALUE_TABLE)
                {
                    case "RECEIPT_DETAIL_HISTORY":
                        if (!string.IsNullOrEmpty(request.RDHGuid))
                        {
                            info = typeof(receipt_detail_history).GetProperty(item.VALUE_FIELD);
                            List<receipt_detail_history> rdh = RelatedData.GetRDHs(request.RDHGuid);
                            if (rdh == null || !rdh.Any())
                            {
                                // With nothing cached, the history rows loaded are those whose
                                // GUID occurs within the RDHGuid string (string Contains), and the
                                // first one supplies the field.
                                rdh = unitofWorkWrap.GetByQuery<receipt_detail_history>(n => request.RDHGuid.Contains(n.GUID));
                            }
                            infoValue = info.GetValue(rdh.FirstOrDefault());
                            if (infoValue != null)
                            {
                                value = infoValue.ToString();
                            }
                        }
                        break;
                    case "RECEIPT_DETAIL":
                        if (!string.IsNullOrEmpty(request.RDHGuid))
                        {
                            info = typeof(receipt_detail).GetProperty(item.VALUE_FIELD);
                            List<receipt_detail_history> rdh = RelatedData.GetRDHs(request.RDHGuid);
                            if (rdh == null || !rdh.Any())
                            {
                                rdh = unitofWorkWrap.GetByQuery<receipt_detail_history>(n => request.RDHGuid.Contains(n.GUID));
                            }
                            // A receipt_detail field is reached through the first history row's
                            // RECEIPT_LINE_ID; without a line id the value stays empty.
                            decimal? lineId = rdh.FirstOrDefault()?.RECEIPT_LINE_ID;
                            if (lineId.HasValue)
                            {
                                infoValue = info.GetValue(RelatedData.GetDetail(lineId.Value));
                                if (infoValue != null)
                                {
                                    value = infoValue.ToString();
                                }
                            }
                        }
                        break;
                    case "RECEIPT":
                        if (request.ReceiptId != null)
                        {
                            info = typeof(receipt).GetProperty(item.VALUE_FIELD);
                            infoValue = info.GetValue(RelatedData.GetOrder());
                            if (infoValue != null)
                            {
                                value = infoValue.ToString();
                            }
                        }
                        break;
                    case "SKU":
                        info = typeof(sku).GetProperty(item.VALUE_FIELD);
                        // SkuOwnerId takes precedence over OwnerId when looking up the SKU, here
                        // and in the SKU_RULE case.
                        infoValue = info.GetValue(ownerInfo.GetSku(request.SkuOwnerId ?? request.OwnerId, request.SkuId));
                        if (infoValue != null)
                        {
                            value = infoValue.ToString();
                        }
                        break;
                    case "SKU_RULE":
                        var skuRule = aini.GetByID<sku_rule>(request.SkuOwnerId ?? request.OwnerId, request.SkuId);
                        if (skuRule == null) break;
                        info = typeof(sku_rule).GetProperty(item.VALUE_FIELD);
                        infoValue = info.GetValue(skuRule);
                        if (infoValue != null)
                        {
                            value = infoValue.ToString();
                        }
                        break;
                }
                // Each row adds " AND " plus TABLE_FIELD, followed by the operator and value as
                // formatted by CommonMethod.GetOperator.
                name += " AND " + item.TABLE_FIELD + CommonMethod.GetOperator(item.OPERATOR, value);
            }

            // After the loop, name holds the last group's clauses for columnName. With no
            // parameter rows at all, the @PARAMETER1 placeholder is removed instead.
            if (!string.IsNullOrEmpty(name))
            {
                Strategy.STRATEGY_SQL = Strategy.STRATEGY_SQL.Replace(columnName, name);
            }
            else
            {
                Strategy.STRATEGY_SQL = Strategy.STRATEGY_SQL.Replace("@PARAMETER1", name);
            }

            // The base condition begins with " AND", so it can follow whatever WHERE clause
            // surrounds RULE_PARAMETER in the strategy SQL.
            string condition = GetRuleCondition();

            #region 约束集
            // The constraint's CONSTRAINT_SQL is appended as-is; a missing constraint record
            // appends only blanks.
            if (!string.IsNullOrEmpty(Rule.CONSTRAINT_ID))
            {
                string constraintSql = "  ";
                var constraint = aini.GetByID<constraints>(Rule.CONSTRAINT_ID);
                if (constraint != null) constraintSql = constraint.CONSTRAINT_SQL;
                condition += constraintSql;
            }
            #endregion

            // 动态查询
            if (request.putawaySuggestLocFilter != null && request.putawaySuggestLocFilter.Items != null && request.putawaySuggestLocFilter.Items.Any())
            {
                SearchParameters prop = new SearchParameters();
                prop.QueryModel = request.putawaySuggestLocFilter.QtCopy<QueryModel>();
                foreach (var item in prop.QueryModel.Items)// 给条件的字段加上表前缀
                {
                    // Only unqualified field names change. Location columns get the LOCATION
                    // prefix. Lot_attribute columns get LOT_ATTRIBUTE only when the SQL mentions
                    // that table, and otherwise are marked DELETE_ITEM and dropped. Names matching
                    // neither entity stay as they are.
                    if (item.Field.IndexOf(".") <= 0)
                    {
                        if (typeof(location).GetProperty(item.Field) != null)
                        {
                            item.Field = "LOCATION." + item.Field;
                        }
                        else if (typeof(lot_attribute).GetProperty(item.Field) != null)
                        {
                            if (Strategy.STRATEGY_SQL.Contains("LOT_ATTRIBUTE"))
                            {
                                item.Field = "LOT_ATTRIBUTE." + item.Field;
                            }
                            else
                            {
                                item.Field = "DELETE_ITEM";// 程序未sql使用的字段没有表名。
                            }
                        }
                    }
                }
                // 删除 DELETE_ITEM
                prop.QueryModel.Items = prop.QueryModel.Items.Where(w => w.Field != "DELETE_ITEM").ToList();

                // If every filter item was dropped, no WHERE fragment is added.
                if (prop.QueryModel.Items.Any())
                {
                    condition += $" AND {prop.GetSqlWhere()} ";
                }
            }

            // 排序策略
            try
            {
                // Every occurrence of the RULE_PARAMETER text in the SQL is replaced with the full
                // condition.
                Strategy.STRATEGY_SQL = Strategy.STRATEGY_SQL.Replace(Strategy.RULE_PARAMETER, condition);

                #region 排序策略
                List<putaway_strategy_sort> sorts = aini.GetByQuery<putaway_strategy_sort>(n => n.PUTAWAY_STRATEGY_ID == Strategy.PUTAWAY_STRATEGY_ID && n.IS_ACTIVE == "Y", true);
                if (sorts.Count > 0)
                {
                    // Active sort rows are joined in EXECUTE_SEQ_NO order. For example, LOCATION
                    // LOC_LEVEL ASC at seq 1 and LOCATION LOC DESC at seq 2 give " ORDER BY
                    // LOCATION.LOC_LEVEL ASC,LOCATION.LOC DESC".
                    string orderby = " ORDER BY " + string.Join(",", sorts.OrderBy(o => o.EXECUTE_SEQ_NO).Select(s => s.TABLE_NAME + "." + s.PUTAWAY_STRATEGY_FIELD + " " + s.PUTAWAY_STRATEGY_SORT_MODE).ToArray());
                                                                                                                                                                                              //添加Distinct判断
                    if (Strategy.STRATEGY_SQL.Contains("DISTINCT"))
                    {
                        // Every DISTINCT in the text is removed before the ORDER BY is appended,
                        // so the sort columns need not be in the select list.
                        Strategy.STRATEGY_SQL = Strategy.STRATEGY_SQL.Replace("DISTINCT", "");
                    }

                    Strategy.STRATEGY_SQL += orderby;
                }
                #endregion

                LogEx.LogInfo("上架规则根据系统配置生成的sql为：" + Strategy.STRATEGY_SQL);

                List<string> locIds = null;
                locData.Init(Strategy.STRATEGY_SQL);
                // Ids already held by locData are reused; otherwise the SQL runs and its result is
                // stored there for later use.
                if (locData.HasLocs())
                {
                    locIds = locData.GetLocIds();
                }
                else
                {
                    locIds = aini.SqlQuery(Strategy.STRATEGY_SQL);
                    locData.SetLocIds(locIds);
                }

                string locIdsJoin = string.Join(",", locIds.ToArray());
                LogEx.LogInfo(string.Format("获取到的货位有{0}条,分别是：{1}", locIds.Count, locIdsJoin));
                return locIds.ToList();
            }
            catch (Exception ex)
            {
                // Any failure while building, running or logging the query is logged with the SQL
                // and raised as the Inbound_000121 business message.
                LogEx.LogError("上架规则配置有误:" + Strategy.STRATEGY_SQL);
                LogEx.LogError("上架规则配置有误:" + ex.JsonSerializer(false));
                throw new BusinessException(C.R("Inbound_000121"));
            }


        }
    }
}
