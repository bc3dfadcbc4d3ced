/*
 * Builds and runs the stock query used by allocation. Init sets the owner and empties the WHERE
 * buffer, the sort, the joins and the cached SQL. Each condition setter then appends an " AND ..."
 * clause to that shared buffer, and SetRotationRuleId sets the ORDER BY and any extra join tables.
 * GetInvs turns this state into SQL through GetSql, runs it, passes each row through the
 * used-stock service and drops rows left at zero available. The SQL is cached with a placeholder
 * where the SKU list goes. Conditions set after the first GetInvs are not seen until Init or
 * SetRotationRuleId clears the cache.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.Framework.Common;
using Quantum.Framework.Common.DynamicSearch;
using Quantum.Framework.Infrastructure;
using Quantum.Framework.WebApp;
using Quantum.FrameWork;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Cache.Core;
using SCM.WMS7.Service.Common.Cache.Models;
using SCM.WMS7.Service.Inv.AllocationRuleSys;
using SCM.WMS7.Service.Inv.TempUsed;
using SCM.WMS7.Service.Outbound.Inv;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SCM.WMS7.Service.Inv.AllocationInvProvide
{
    /// <summary>
    /// 库存分配提供者
    /// </summary>
    public partial class AllocationInvProvide : IAllocationInvProvide
    {
        /// <summary>
        /// skuId占位
        /// </summary>
        private readonly string skuIdPlaceholder;
        /// <summary>
        /// Set by the constructor; used to resolve the rotation rule service.
        /// </summary>
        private IWmsWorkContext unity;
        /// <summary>
        /// Source of the database handle that GetSql passes to DBSql when it builds the statement.
        /// </summary>
        private UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> unitofWork;
        /// <summary>
        /// 规则信息
        /// </summary>
        private CacheRuleInfo ruleInfo;
        /// <summary>
        /// Runs the finished SQL in GetInvs and maps the rows to vinventory.
        /// </summary>
        private CrudRepositoryBase repo;
        /// <summary>
        /// 货主
        /// </summary>
        private string ownerId;
        /// <summary>
        /// WHERE text shared by every condition setter. Each setter appends " AND (...) ", so
        /// conditions combine by AND in call order. Only Init empties it, through Reset.
        /// </summary>
        private StringBuilder sqlWhere;
        /// <summary>
        /// 连接表
        /// </summary>
        private string joinTable;
        /// <summary>
        /// Holds the full "ORDER BY ..." clause, or null. SetRotationRuleId replaces it whole
        /// rather than adding to it.
        /// </summary>
        private string orderBy;
        /// <summary>
        /// Cached statement, with skuIdPlaceholder where the SKU list goes. When it is null, the
        /// next GetSql rebuilds it from sqlWhere, joinTable and orderBy.
        /// </summary>
        private string sql;
        /// <summary>
        /// 是否所有sku装
        /// </summary>
        private bool isAllSku;
        /// <summary>
        /// Filter calls its Reduce on each fetched row before it checks the available quantity.
        /// </summary>
        private IInvUsedService invUsedService;
        /// <summary>
        /// 库存条件附加方式使用or或新的分组 目前主要用于销售以及可出库计算，条件存在两个及以上需要组合的字段是才有or（目前只考虑两个字段）
        /// </summary>
        public bool IsUseOrNewGroup { get; set; }
        /// <summary>
        /// Resolves each collaborator once from the work context. The placeholder is a fresh GUID
        /// with no dashes, so the Replace in GetSql is unlikely to match any text other than the
        /// SKU slot.
        /// </summary>
        public AllocationInvProvide(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.unitofWork = unity.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.ruleInfo = unity.Resolve<CacheRuleInfo>();
            this.invUsedService = unity.Resolve<IInvUsedService>();
            this.sqlWhere = new StringBuilder();
            this.skuIdPlaceholder = Guid.NewGuid().ToString("N");
        }
        #region method
        #region private
        /// <summary>
        /// Clears the condition text, join, sort and cached SQL so a reused instance starts a new
        /// query. isAllSku is not cleared, so SetAllSku stays in effect across Init.
        /// </summary>
        private void Reset()
        {
            this.sqlWhere.Clear();
            this.joinTable = null;
            this.orderBy = null;
            this.sql = null;
        }
        #endregion

        #region public

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="ownerId"></param>
        public void Init(string ownerId)
        {
            this.ownerId = ownerId;
            this.Reset();
        }
        /// <summary>
        /// Switches GetSql to the statement with no SKU filter, and the skuIds given to GetInvs are
        /// then ignored. It must come before the first GetInvs, because it does not clear the
        /// cached SQL.
        /// </summary>
        public void SetAllSku()
        {
            this.isAllSku = true;
        }
        /// <summary>
        /// Orders the stock by the active rows of the rotation rule, then by appendSort.
        /// </summary>
        public IAllocationInvProvide SetRotationRuleId(string rotationRuleId, List<Quantum.FrameWorkCore.EFEx.DynamicSearch.PageInfo> appendSort = null)
        {
            var sorts = new List<string>();
            if (!string.IsNullOrEmpty(rotationRuleId))
            {
                // Only active rule rows count, taken in EXECUTE_SEQ_NO order. Each becomes
                // "TABLE.FIELD MODE", so rows with sequence 1 and 2 yield "table1.field1
                // mode1,table2.field2 mode2".
                var details = this.ruleInfo.GetRatationRuleDetails(rotationRuleId).Where(n => n.IS_ACTIVE == "Y").OrderBy(o => o.EXECUTE_SEQ_NO).ToList();
                var rotationSql = string.Join(",", details.Select(s => s.TABLE_NAME + "." + s.ROTATION_FIELD + " " + s.SORT_MODE_SC));
                var joinStr = this.joinTable ?? string.Empty;
                // The rotation rule service gets the current join text and the sort text by ref
                // and may rewrite both. Its join text becomes the new joinTable.
                this.unity.Resolve<SCM.WMS7.Service.IService.IRotationRuleService>().ConvertRotatioinTable(details, ref joinStr, ref rotationSql);
                this.joinTable = joinStr;
                // A sort on AVAILABLE_QTY is rewritten as INV_QTY less the allocated, picked,
                // putaway, hold and takeup quantities, all from INV_LOT_LOC_LPN_CASE.
                rotationSql = rotationSql.Replace("INV_LOT_LOC_LPN_CASE.AVAILABLE_QTY", "(INV_LOT_LOC_LPN_CASE.INV_QTY - INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY - INV_LOT_LOC_LPN_CASE.PICKED_QTY - INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY - INV_LOT_LOC_LPN_CASE.HOLD_QTY - INV_LOT_LOC_LPN_CASE.TAKEUP_QTY)");
                if (!string.IsNullOrEmpty(rotationSql)) sorts.Add(rotationSql);
            }
            if (appendSort != null)
            {
                // Extra sorts come after the rotation sorts. Entries with no field are skipped,
                // and a blank direction leaves just the field name.
                sorts.AddRange(appendSort.Where(n => !string.IsNullOrEmpty(n.SortField)).Select(n => (n.SortField + " " + n.SortDirection).Trim()));
            }
            // With no rule rows and no extra sorts, the statement has no ORDER BY. Clearing sql
            // makes the next GetSql rebuild with the new sort and join.
            this.orderBy = sorts.Count > 0 ? "ORDER BY " + string.Join(",", sorts) : null;
            this.sql = null;
            return this;
        }
        /// <summary>
        /// 设置库存条件
        /// </summary>
        /// <param name="invKey"></param>
        /// <returns></returns>
        public IAllocationInvProvide SetCondition(InvKey invKey)
        {
            if (invKey == null)
            {
                return this;
            }
            // An unset key (empty or "N/A", as an order line's LPN and case are) is no condition, as in the allocation's
            // own stock query (CommonMethod.CheckIsNull).
            var queryModel = CommonMethod.BuildConditionItems(invKey, null, false);
            // appendTable qualifies each key field with INV_LOT_LOC_LPN_CASE before the clause
            // joins the WHERE text.
            return this.SetOtherCondition(queryModel, true);
        }
        /// <summary>
        /// 获取库存批次属性条件语句
        /// </summary>
        /// <param name="lotCondition"></param>
        /// <param name="trackingLotFields"></param>
        /// <param name="forceMatchFields"></param>
        /// <returns></returns>
        public QueryModel GetCondition(LotAttributeDTO lotCondition, string[] trackingLotFields, List<string> forceMatchFields)
        {
            //判断日期不为NULL
            DateTime? produceDate = null;
            DateTime? expireDate = null;
            DateTime? receiptDate = null;
            var tempProduceDate = lotCondition.PRODUCE_DATE;
            var tempExpireDate = lotCondition.EXPIRE_DATE;
            var tempReceiptDate = lotCondition.RECEIPT_DATE;
            DateTime? lotProduce = lotCondition.PRODUCE_DATE;
            // A date becomes a range only when it has no time part and the field is tracked or no
            // tracking list is given. For example, a production date at midnight becomes range
            // items from BuildDateRangeConditionItems, while one at 10:30 stays an exact match
            // below.
            if (lotProduce != null && lotCondition.PRODUCE_DATE.Value.Date == lotCondition.PRODUCE_DATE.Value)
            {
                if (trackingLotFields == null || trackingLotFields.Contains("PRODUCE_DATE"))
                {
                    produceDate = lotCondition.PRODUCE_DATE;
                    // Nulling the field stops BuildConditionItems from also adding an exact match
                    // on it.
                    lotCondition.PRODUCE_DATE = null;
                }
            }

            DateTime? lotExpire = lotCondition.EXPIRE_DATE;
            if (lotExpire != null && lotCondition.EXPIRE_DATE.Value.Date == lotCondition.EXPIRE_DATE.Value)
            {
                if (trackingLotFields == null || trackingLotFields.Contains("EXPIRE_DATE"))
                {
                    expireDate = lotCondition.EXPIRE_DATE;
                    lotCondition.EXPIRE_DATE = null;
                }
            }

            DateTime? lotReceit = lotCondition.RECEIPT_DATE;
            if (lotReceit != null && lotCondition.RECEIPT_DATE.Value.Date == lotCondition.RECEIPT_DATE.Value)
            {
                if (trackingLotFields == null || trackingLotFields.Contains("RECEIPT_DATE"))
                {
                    receiptDate = lotCondition.RECEIPT_DATE;
                    lotCondition.RECEIPT_DATE = null;
                }
            }

            var queryModel = CommonMethod.BuildConditionItems(lotCondition, null, false, trackingLotFields);
            // A numeric lot attribute of zero is unset, as the allocation's lot conditions read it (GetLotAttrSql).
            queryModel.Items.RemoveAll(n => n.Value is decimal value && value == 0);
            queryModel.Items.AddRange(CommonMethod.BuildDateRangeConditionItems("PRODUCE_DATE", produceDate));
            queryModel.Items.AddRange(CommonMethod.BuildDateRangeConditionItems("EXPIRE_DATE", expireDate));
            queryModel.Items.AddRange(CommonMethod.BuildDateRangeConditionItems("RECEIPT_DATE", receiptDate));
            // This runs while the moved dates are still null, so those dates get no force-match
            // item here.
            queryModel.Items.AddRange(CommonMethod.BuildForceMatchConditionItems(lotCondition, forceMatchFields?.ToArray()).Items);
            // Restores the caller's dates, so the DTO leaves this method as it came in.
            lotCondition.PRODUCE_DATE = tempProduceDate;
            lotCondition.EXPIRE_DATE = tempExpireDate;
            lotCondition.RECEIPT_DATE = tempReceiptDate;
            return queryModel;
        }
        /// <summary>
        /// 设置批次属性条件2
        /// </summary>
        /// <param name="lotCondition"></param>
        /// <param name="trackingLotFields"></param>
        /// <param name="forceMatchFields"></param>
        /// <returns></returns>
        public IAllocationInvProvide SetCondition(LotAttributeDTO lotCondition, string[] trackingLotFields, List<string> forceMatchFields = null)
        {
            if (lotCondition != null)
            {
                //轨迹批属不一定按成lotCondition中的日期，会转成日期范围查询
                var queryModel = GetCondition(lotCondition, trackingLotFields, forceMatchFields);

                // An empty condition adds nothing, not even the " AND ".
                if (queryModel.Items.Count > 0)
                {
                    var searchParameters = new SearchParameters();
                    searchParameters.QueryModel = queryModel;
                    var items = queryModel.Items;
                    foreach (var item in items)
                    {
                        // Renames the items in place, so the QueryModel built by GetCondition now
                        // holds qualified field names.
                        item.Field = "LOT_ATTRIBUTE." + item.Field;
                    }
                    // IsUseOrNewGroup picks the grouped SQL form; otherwise the items go through
                    // the plain form.
                    if (IsUseOrNewGroup)
                    {
                        sqlWhere.Append(" AND " + searchParameters.GetSqlWhereWithGroup() + " ");
                    }
                    else
                    {
                        sqlWhere.Append(" AND " + searchParameters.GetSqlWhere() + " ");
                    }
                }
            }
            return this;
        }
        /// <summary>
        /// 设置批次属性条件
        /// </summary>
        /// <param name="lotCondition"></param>
        /// <returns></returns>
        public IAllocationInvProvide SetLotCondition(QueryModel lotCondition)
        {
            if (lotCondition != null && lotCondition.Items.Count > 0)
            {
                var searchParameters = new SearchParameters();
                searchParameters.QueryModel = lotCondition;
                var items = lotCondition.Items;
                foreach (var item in items)
                {
                    // Renames the caller's QueryModel items in place, so passing the same model
                    // again would prefix its fields twice.
                    item.Field = "LOT_ATTRIBUTE." + item.Field;
                }
                if (IsUseOrNewGroup)
                {
                    sqlWhere.Append(" AND " + searchParameters.GetSqlWhereWithGroup() + " ");
                }
                else
                {
                    sqlWhere.Append(" AND " + searchParameters.GetSqlWhere() + " ");
                }
            }
            return this;
        }


        /// <summary>
        /// 设置库存储位条件
        /// </summary>
        /// <param name="locCondition"></param>
        public IAllocationInvProvide SetCondition(QueryModel locCondition)
        {
            if (locCondition != null && locCondition.Items.Count > 0)
            {
                var searchParameters = new SearchParameters();
                searchParameters.QueryModel = locCondition;
                var items = locCondition.Items;

                foreach (var item in items)
                {
                    item.Field = "LOCATION." + item.Field;
                }
                // Unlike the other setters, this one picks the grouped form from the items
                // themselves. Any item with an OrGroup switches it on, whatever IsUseOrNewGroup
                // says.
                if (locCondition.Items.Any(n=> !string.IsNullOrEmpty(n.OrGroup)))
                {
                    sqlWhere.Append(" AND " + searchParameters.GetSqlWhereWithGroup() + " ");
                }
                else
                {
                    sqlWhere.Append(" AND " + searchParameters.GetSqlWhere() + " ");
                }
            }
            return this;
        }

        /// <summary>
        /// 设置库存LPN属性条件
        /// </summary>
        /// <param name="lpnCondition"></param>
        public IAllocationInvProvide SetLpnCondition(QueryModel lpnCondition)
        {
            if (lpnCondition != null && lpnCondition.Items.Count > 0)
            {
                var searchParameters = new SearchParameters();
                searchParameters.QueryModel = lpnCondition;
                var items = lpnCondition.Items;

                foreach (var item in items)
                {
                    // Adds the LPN. prefix to the fields in the caller's own items.
                    item.Field = "LPN." + item.Field;
                }
                if (IsUseOrNewGroup)
                {
                    sqlWhere.Append(" AND " + searchParameters.GetSqlWhereWithGroup() + " ");
                }
                else
                {
                    sqlWhere.Append(" AND " + searchParameters.GetSqlWhere() + " ");
                }
            }
            return this;
        }

        /// <summary>
        /// 获取库存条件
        /// </summary>
        /// <param name="otherCondition"></param>
        /// <param name="appendTable"></param>
        /// <returns></returns>
        public IAllocationInvProvide SetOtherCondition(QueryModel otherCondition, bool appendTable = false)
        {
            if (otherCondition != null && otherCondition.Items.Count > 0)
            {
                var searchParameters = new SearchParameters();
                searchParameters.QueryModel = otherCondition;
                // Without appendTable, the item fields go into the WHERE text exactly as the
                // caller wrote them.
                if (appendTable)
                {
                    var items = otherCondition.Items;

                    foreach (var item in items)
                    {
                        item.Field = "INV_LOT_LOC_LPN_CASE." + item.Field;
                    }
                }
                if (IsUseOrNewGroup)
                {
                    sqlWhere.Append(" AND " + searchParameters.GetSqlWhereWithGroup() + " ");
                }
                else
                {
                    sqlWhere.Append(" AND " + searchParameters.GetSqlWhere() + " ");
                }
            }
            return this;
        }
        /// <summary>
        /// 获取指定skuid库存
        /// </summary>
        /// <param name="skuIds"></param>
        /// <returns></returns>
        public List<vinventory> GetInvs(List<string> skuIds)
        {
            // Logs the full SQL text before running it.
            string sql = GetSql(skuIds);
            LogEx.LogInfo($"分配获取库存sql:{sql}");
            var invs = repo.SqlQuery<vinventory>(sql);
            // Filter both changes the rows it keeps, through Reduce, and drops some rows.
            invs = Filter(invs);
            return invs;
        }
        /// <summary>
        /// 过滤库存
        /// </summary>
        /// <param name="invs"></param>
        /// <returns></returns>
        List<vinventory> Filter(List<vinventory> invs)
        {
            var removeInvs = new List<vinventory>();
            foreach (var inv in invs)
            {
                // Calls Reduce on every row, kept or not, before the check.
                invUsedService.Reduce(inv);
                // A row is dropped only when its available quantity is exactly 0 afterwards. A
                // null quantity does not equal 0, so that row stays.
                if (inv.AVAILABLE_QTY == 0) { removeInvs.Add(inv); }
            }
            if (removeInvs.Count > 0)
            {
                // Removal relies on Contains, so rows are matched the way vinventory's Equals
                // compares them.
                invs.RemoveAll(n => removeInvs.Contains(n));
            }
            return invs;
        }
        /// <param name="skuIds"></param>
        /// <returns></returns>
        string GetSql(List<string> skuIds)
        {
            // Builds the statement once per cache lifetime. The SKU-filtered form keeps
            // skuIdPlaceholder, so later calls with other SKU lists only swap in text.
            if (string.IsNullOrEmpty(sql))
            {
                if (this.isAllSku)
                {
                    // Passes the condition text and the ORDER BY to the template as one string.
                    // @JOIN_TABLE@ is then replaced with the join text, and a null joinTable
                    // removes the marker, as string.Replace does with a null new value.
                    sql = DBSql.GetOutBoundSqlNew("GETMANUALALLOCATEWITHOUTSKUNEW", unitofWork.DataContext.Database, ownerId
                                       , new List<string>() { skuIdPlaceholder }, sqlWhere.ToString() + " " + orderBy).Replace("@JOIN_TABLE@", joinTable);
                }
                else
                {
                    sql = DBSql.GetOutBoundSqlNew("GETMANUALALLOCATENEW", unitofWork.DataContext.Database, ownerId
                        , new List<string>() { skuIdPlaceholder }, sqlWhere.ToString() + " " + orderBy).Replace("@JOIN_TABLE@", joinTable);
                }
            }
            // Returns the all-SKU statement as cached; skuIds plays no part.
            if (isAllSku)
            {
                return sql;
            }
            // Each call puts the IN list for the current skuIds into a copy of the cached text;
            // the cache keeps the placeholder.
            return sql.Replace(skuIdPlaceholder, CommonMethod.GetSqlIn(skuIds));
        }

        #endregion
        #endregion
    }
}
