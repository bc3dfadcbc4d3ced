/*
 * Builds an ORDER BY fragment, and possibly join text, from the details of one rotation rule.
 * Callers construct it, may call SetRuleData to read rules from a cache and IgnoreTableName to
 * drop table prefixes, then call SetRuleId and read GetSort and JoinTable. Rules come from
 * ruleInfo when it is set, otherwise from two untracked database queries. Reset clears only
 * orderBy, so joinTable keeps whatever the rotation service last wrote into it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Common.Repository.RepositoryCondition
{
    public class RotationRuleRepositoryCondition : IRepoSort
    {
        CrudRepositoryBase repo;
        string orderBy;

        bool hasAvailableQtyField;
        string joinTable;
        public string JoinTable
        {
            get { return joinTable; }
        }
        bool needTableName;

        CacheRuleInfo ruleInfo;
        private IRotationRuleService rotationRuleService;

        public RotationRuleRepositoryCondition(IRotationRuleService rotationRuleService,CrudRepositoryBase repo)
        {
            this.rotationRuleService = rotationRuleService;
            this.repo = repo;
            this.needTableName = true;
        }

        /// <summary>
        /// Each call starts from a null orderBy. It stays null when the id is empty, when the rule
        /// is missing or inactive, or when the rule has no details. The database path filters
        /// details on IS_ACTIVE, while the cache path takes the details as the cache returns them.
        /// </summary>
        public void SetRuleId(string rotationRuleId,bool hasAvailableQtyField = true)
        {
            Reset();

            if (string.IsNullOrEmpty(rotationRuleId))
                return;

            rotation_rule rule = null;
            List<rotation_rule_detail> ruleDetails = null;
            if (ruleInfo != null)
            {
                rule = ruleInfo.GetRatationRule(rotationRuleId);
                if (rule == null || rule.IS_ACTIVE != "Y")
                    return;

                ruleDetails = ruleInfo.GetRatationRuleDetails(rotationRuleId);
            }
            else
            {
                rule = repo.GetQueryableByQuery<rotation_rule>(f => f.ROTATION_RULE_ID == rotationRuleId && f.IS_ACTIVE == "Y").AsNoTracking().FirstOrDefault();
                if (rule == null)
                    return;

                ruleDetails = repo.GetQueryableByQuery<rotation_rule_detail>(f => f.ROTATION_RULE_ID == rotationRuleId && f.IS_ACTIVE == "Y").AsNoTracking().ToList();
            }


            if (ruleDetails.Count == 0)
                return;

            // Details are joined in EXECUTE_SEQ_NO order. For example, seq 1 with table A, field
            // F1 and ASC, and seq 2 with A, F2 and DESC, give "A.F1 ASC,A.F2 DESC", or "F1 ASC,F2
            // DESC" without table names.
            if(needTableName)
                orderBy = string.Join(",", ruleDetails.OrderBy(n => n.EXECUTE_SEQ_NO).Select(s => s.TABLE_NAME + "." + s.ROTATION_FIELD + " " + s.SORT_MODE_SC));
            else
                orderBy = string.Join(",", ruleDetails.OrderBy(n => n.EXECUTE_SEQ_NO).Select(s => s.ROTATION_FIELD + " " + s.SORT_MODE_SC));

            if (rotationRuleService != null)
            {
                // The service receives both fields by ref and may rewrite the join text and the
                // sort text.
                rotationRuleService.ConvertRotatioinTable(ruleDetails, ref joinTable, ref orderBy);
            }

            //此序列中有库存，则替换SQL语法不带库存的情况
            if (!hasAvailableQtyField)
            {
                // This matches only the exact table-qualified text
                // INV_LOT_LOC_LPN_CASE.AVAILABLE_QTY, which it replaces with inventory minus
                // allocated, picked, putaway, hold and takeup quantities. A sort built without
                // that prefix is left unchanged.
                orderBy = orderBy.Replace("INV_LOT_LOC_LPN_CASE.AVAILABLE_QTY", @"(INV_LOT_LOC_LPN_CASE.INV_QTY - INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY - INV_LOT_LOC_LPN_CASE.PICKED_QTY - INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY - INV_LOT_LOC_LPN_CASE.HOLD_QTY - INV_LOT_LOC_LPN_CASE.TAKEUP_QTY)");
            }
        }

        /// <summary>
        /// 不采用查询条件中带表名的方式
        /// </summary>
        public void IgnoreTableName()
        {
            // Affects only later SetRuleId calls, and no method is shown that turns table names
            // back on.
            needTableName = false;
        }

        void Reset()
        {
            orderBy = null;
        }

        public string GetSort()
        {
            // Returns null when the last SetRuleId produced no sort.
            return orderBy;
        }

        public void SetRuleData(CacheRuleInfo ruleInfo)
        {
            // When this is non-null, SetRuleId reads the rule and its details from this cache
            // instead of querying repo.
            this.ruleInfo = ruleInfo;
        }
    }
}
