/*
 * Picks candidate putaway locations for a received line by dispatching on the strategy's process
 * logic. For configured rules, it builds SQL text step by step: rule-parameter fragments, then the
 * rule condition plus any constraint SQL, then an ORDER BY from active sort rows. It then runs the
 * SQL and drops excluded locations. STRATEGY_SQL is rewritten in place on the strategy object, so
 * any other holder of that same object sees the substituted text. Small helpers divide quantities,
 * read Y flags, and derive a putaway detail's status from its tasks.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Inbound;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.PutawayLoc.LocCollect;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Inbound
{
    public partial class InboundFunction : BaseService
    {
        #region private methods

        /// <summary>
        /// Returns 0 when total is zero and totalQty when sigle is zero, so there is no division by
        /// zero; otherwise it returns total / sigle, e.g. total 120 and sigle 24 give 5.
        /// </summary>
        private decimal GetSuplureQty(PutawayLocValid locvalid, decimal total, decimal sigle, decimal totalQty)
        {
            if (total == 0)
            {
                return 0;
            }
            else if (sigle == 0)
            {
                return totalQty;
            }
            else
            {
                return total / sigle;
            }
        }
        /// <summary>
        /// True only when the key exists and its value is exactly "Y"; a missing key, "N" or
        /// lowercase "y" all give false.
        /// </summary>
        private static bool IsSet(Dictionary<string, string> locRuleDic, string name)
        {
            if (!locRuleDic.ContainsKey(name))
            {
                return false;
            }

            return locRuleDic[name] == "Y" ? true : false;
        }
        #endregion

        #region public methods
        /// <summary>
        /// 按照策略执行
        /// </summary>
        public List<String> GetPutawayLocByStrategy(IWmsWorkContext unity, putaway_rule_detail ptruledetail, sku sku,
            receipt_detail_history rdhmodel, putaway_detail putawayDetail, List<string> locInvalidList,
            string rulecondition, out bool isSameStrategy, decimal ptQty = 0, List<putaway_task_detail> allGenerateputawaytaskList = null, inv_move_detail invMoveDetail = null)
        {
            // Defaults to true; only the two customized branches set it to false, and an unmatched
            // process logic keeps true with an empty list.
            isSameStrategy = true;

            List<string> locList = new List<string>();
            putaway_strategy ptstrategy = CacheMethod.GetPutawayStrategy(ptruledetail.PUTAWAY_STRATEGY_ID, unity);
            switch (ptstrategy.PROCESS_LOGIC_SC)
            {
                case "ConfigureRule":
                    #region 配置规则

                    // The configured-rule path receives neither putawayDetail nor ptQty, only the
                    // optional move detail.
                    locList = GetPutawayLocByConfigureRule(unity, ptruledetail, ptstrategy, sku,
                       rdhmodel, locInvalidList, rulecondition, invMoveDetail
                    );

                    #endregion
                    break;
                case "CustomizedFunction":
                    #region 自定义函数

                    locList = new CustomizedFunctionLocCollect(unity, ptruledetail, ptstrategy, sku,
                        rdhmodel, putawayDetail, locInvalidList, rulecondition,
                        ptQty: ptQty
                    ).BuildLoc();

                    isSameStrategy = false;
                    #endregion
                    break;
                case "CustomizedProc":
                    #region 自定义存储过程

                    // Only the stored-procedure collector is also given the tasks generated so
                    // far.
                    locList = new CustomizedProcLocCollect(unity, ptruledetail, ptstrategy, sku,
                       rdhmodel, putawayDetail, locInvalidList, rulecondition,
                       ptQty: ptQty, allGenerateputawaytaskList: allGenerateputawaytaskList
                    ).BuildLoc();
                    isSameStrategy = false;
                    #endregion
                    break;
            }



            return locList;
        }
        /// <summary>
        /// 按照配置规则收集库位
        /// 规则 >  
        /// 过滤条件
        /// </summary>
        public List<String> GetPutawayLocByConfigureRule(IWmsWorkContext unity, putaway_rule_detail ptruledetail,
            putaway_strategy ptstrategy, sku sku, receipt_detail_history rdhmodel, List<string> locInvalidList,
            string rulecondition, inv_move_detail invMoveDetail = null
        )
        {
            CrudRepository<location> locRepo = unity.Resolve<CrudRepository<location>>();
            CrudRepository<putaway_strategy_sort> ptstrategysortrepo = unity.Resolve<CrudRepository<putaway_strategy_sort>>();
            UnitOfWork<scmwmsContext> uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            CrudRepositoryBase crudBase = unity.Resolve<CrudRepositoryBase>();
            // The setting is not restored before returning, so later work on the same context also
            // runs without automatic change detection.
            uow.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;//不自动探测改变，提高效率
            //组装规则参数
            string parameter = string.Empty, old_parameter = string.Empty;
            // Ordering by PARAMETER makes rows that share a placeholder adjacent, which the
            // grouping loop below depends on.
            IOrderedEnumerable<putaway_rule_paras_detail> putaway_rule_paras_detail = ptruledetail.putaway_rule.putaway_rule_paras_detail
                .Where(o => o.PUTAWAY_STRATEGY_ID == ptstrategy.PUTAWAY_STRATEGY_ID)
                .OrderBy(n => n.PARAMETER);
            // Accumulates " AND field operator value" fragments per placeholder and writes them
            // into the SQL when the placeholder changes, e.g. rows P1, P1, P2 replace P1 with two
            // fragments once the P2 row is reached.
            foreach (putaway_rule_paras_detail model in putaway_rule_paras_detail)
            {
                // PTBL序列值更改的时候重新赋值
                if (string.IsNullOrEmpty(parameter))
                {
                    // Records the placeholder of the first row of the current group while nothing
                    // has been accumulated yet.
                    old_parameter = model.PARAMETER;
                }
                if (!string.IsNullOrEmpty(parameter) && !model.PARAMETER.Equals(old_parameter))
                {
                    // Flushes the finished group into the SQL and starts a new group for this
                    // row's placeholder.
                    ptstrategy.STRATEGY_SQL = ptstrategy.STRATEGY_SQL.Replace(old_parameter, parameter);
                    parameter = string.Empty;
                    old_parameter = model.PARAMETER;
                }
                string parame_value = string.Empty;
                object val = null;
                if (model.VALUE_FIELD == "OWNER_ID" ||
                     model.VALUE_FIELD == "SKU_ID")
                {
                    // Owner and SKU values are always read from the sku, whatever table the row
                    // names.
                    model.VALUE_TABLE = "SKU";
                }
                // The value is read by reflection from the property named VALUE_FIELD; a missing
                // source object or a null value leaves parame_value empty.
                switch (model.VALUE_TABLE)
                {
                    case "RECEIPT_DETAIL_HISTORY":
                        if (rdhmodel == null) break;
                        val = typeof(receipt_detail_history).GetProperty(model.VALUE_FIELD).GetValue(rdhmodel);
                        if (val == null) break;
                        parame_value = val.ToString();
                        break;
                    case "RECEIPT_DETAIL":
                        if (rdhmodel == null) break;
                        val = typeof(receipt_detail).GetProperty(model.VALUE_FIELD).GetValue(rdhmodel.receipt_detail);
                        if (val == null) break;
                        parame_value = val.ToString();

                        break;
                    case "RECEIPT":
                        if (rdhmodel == null) break;

                        val = typeof(receipt).GetProperty(model.VALUE_FIELD)
                            .GetValue(rdhmodel.receipt_detail.receipt);
                        if (val == null) break;
                        parame_value = val.ToString();
                        break;
                    case "SKU":
                        val = typeof(sku).GetProperty(model.VALUE_FIELD).GetValue(sku);
                        if (val == null) break;
                        parame_value = val.ToString();
                        break;
                    case "SKU_RULE":
                        // The SKU rule is looked up by the SKU's owner and SKU id.
                        sku_rule sku_ruleModel = crudBase.GetByID<sku_rule>(sku.OWNER_ID, sku.SKU_ID);
                        if (sku_ruleModel == null) break;
                        val = typeof(sku_rule).GetProperty(model.VALUE_FIELD).GetValue(sku_ruleModel);
                        if (val == null) break;
                        parame_value = val.ToString();
                        break;
                    case "INV_MOVE_DETAIL":
                        if (invMoveDetail != null)
                        {
                            val = typeof(inv_move_detail).GetProperty(model.VALUE_FIELD).GetValue(invMoveDetail);
                            if (val != null)
                            {
                                parame_value = val.ToString();
                            }
                        }
                        break;
                    default:
                        break;
                }

                // A fragment is appended even when parame_value stayed empty; GetOperator decides
                // how the empty value is rendered.
                string Operator = CommonMethod.GetOperator(model.OPERATOR, parame_value);
                parameter += " AND " + model.TABLE_FIELD + Operator;
            }

            // 再赋值一次策略， 防止使用此值的波次策略赋值异常
            if (!string.IsNullOrEmpty(parameter))
            {
                // Flushes the last group, which the loop itself never writes.
                ptstrategy.STRATEGY_SQL = ptstrategy.STRATEGY_SQL.Replace(old_parameter, parameter);
            }
            // 波次规则
            string ptrulecondition = rulecondition;
            // 库位约束 如果设置了约束将这个约束SQL也加上
            if (!string.IsNullOrEmpty(ptruledetail.CONSTRAINT_ID))
            {
                CrudRepository<constraints> constraints = unity.Resolve<CrudRepository<constraints>>();
                // When the constraint record is not found, only two spaces are appended to the
                // rule condition.
                string constraintsSql = "  ";
                var constraintsM = constraints.GetByID(ptruledetail.CONSTRAINT_ID);
                if (constraintsM != null)
                {
                    constraintsSql = constraintsM.CONSTRAINT_SQL;
                }
                ptrulecondition = ptrulecondition + constraintsSql;
            }
            List<String> filterLocList = new List<string>();
            try
            {
                // Substitutes the rule condition plus constraint SQL for the rule placeholder;
                // being inside the try, any failure from here on surfaces as the business
                // exception below.
                ptstrategy.STRATEGY_SQL = ptstrategy.STRATEGY_SQL.Replace(ptstrategy.RULE_PARAMETER,
                    ptrulecondition
                );
                List<putaway_strategy_sort> pssinfos = ptstrategysortrepo.GetByQuery(n =>
                        n.PUTAWAY_STRATEGY_ID == ptstrategy.PUTAWAY_STRATEGY_ID
                        && n.IS_ACTIVE == "Y"
                    );
                if (pssinfos.Count > 0)
                {
                    // Sort rows are ordered by SORT_WEIGHT and prefixed with alias l, e.g. weights
                    // 1 ROW ASC and 2 LEVEL DESC give " ORDER BY l.ROW ASC,l.LEVEL DESC".
                    string sqlExt = " ORDER BY " + string.Join(",",
                      pssinfos.OrderBy(n => n.SORT_WEIGHT)
                        .Select(n => "l." + n.FIELD_NAME + " " + n.SORT_FUNCTION).ToArray());
                    if (ptstrategy.STRATEGY_SQL.Contains("DISTINCT"))
                    {
                        // With DISTINCT, ORDER BY columns must appear in the select list, so every
                        // DISTINCT is removed and duplicates are dropped at the end instead.
                        ptstrategy.STRATEGY_SQL = ptstrategy.STRATEGY_SQL.Replace("DISTINCT", "");
                    }
                    ptstrategy.STRATEGY_SQL = ptstrategy.STRATEGY_SQL + sqlExt;
                }

                // Only the first column of each result row is used, as the location code.
                DataTable dt = CommonMethod.GetDataDt(uow.DataContext, ptstrategy.STRATEGY_SQL, false);
                locInvalidList = locInvalidList ?? new List<string>();
                foreach (DataRow dr in dt.Rows)
                {
                    // 排除库位
                    if (dr[0] != null)
                    {
                        // Excluded codes and empty codes are skipped; a database null becomes an
                        // empty string via ToString and is skipped here.
                        if (!locInvalidList.Contains(dr[0].ToString())
                            && !string.IsNullOrEmpty(dr[0].ToString()))
                        {
                            filterLocList.Add(dr[0].ToString());
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                LogEx.LogError(ex);
                // Every failure is logged and replaced by the same resource-keyed business
                // message, so callers do not see the original exception.
                throw new BusinessException(C.R("Inbound_000121"));
            }
            // Removes duplicate codes, which can appear once DISTINCT has been stripped.
            return filterLocList.Distinct().ToList();
        }
        /// <summary>
        /// 修改PutawayDetail状态：新建、处理中、上架完成，并返回状态
        /// </summary>
        /// <param name="putawaydetailmodel">上架单据</param>
        /// <param name="taskDetails">上架任务</param>
        /// <returns>新建、处理中、上架完成状态</returns>
        public int UpdatePutawayDetailStatus(putaway_detail putawaydetailmodel, List<putaway_task_detail> taskDetails)
        {
            // No tasks means nothing has started, so the status is New regardless of received
            // quantity.
            if (taskDetails == null || taskDetails.Count() <= 0)
            {
                putawaydetailmodel.PT_STATUS_SC = ProcessStatus.New;
            }
            else
            {
                // Sums PUTAWAY_QTY of completed tasks only; with no completed tasks the sum is 0.
                decimal? completeQty = taskDetails.Where(d => d.PT_STATUS_SC.Equals(ProcessStatus.Complete)).Sum(d => d.PUTAWAY_QTY);
                // Exact equality is required, e.g. received 10 with completed tasks of 4 and 6
                // gives Complete, while only 4 done, or a total above 10, gives Processing.
                if (completeQty == putawaydetailmodel.RECEIVED_QTY)
                {
                    putawaydetailmodel.PT_STATUS_SC = ProcessStatus.Complete;
                }
                else
                {
                    putawaydetailmodel.PT_STATUS_SC = ProcessStatus.Processing;
                }
            }
            // The quantity check runs after the new status has been set on the model.
            CommonMethod.CheckQty(putawaydetailmodel);
            return putawaydetailmodel.PT_STATUS_SC;
        }
        #endregion
    }
}
