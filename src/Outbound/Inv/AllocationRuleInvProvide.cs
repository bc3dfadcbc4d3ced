/*
 * Supplies, for one registered allocation rule, the stock rows each rule line can draw from.
 * Register records the rule and the mode, which sets the step passed to SQL building;
 * GetRuleDetails must run next to build each line's SQL and rotation order; GetInvs then runs a
 * line's SQL for the given SKUs, takes off already-used stock, drops empty rows, applies the
 * line's order/stock difference and sorts. The per-SKU quantities given through
 * SetAllocateQtyDatas fill @ALLOCATEDQTY in the SQL and drive the difference filter.
 */
using Elasticsearch.Net;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Contract.WMS7;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Inv.TempUsed;
using System;
using System.Collections.Generic;
using System.Linq;
using FrameWork = Quantum.Framework;
namespace SCM.WMS7.Service.Outbound.Inv
{
    public partial class AllocationRuleInvProvide : IAllocationRuleInvProvide
    {
        #region private 属性

        /// <summary>
        /// GetSkuInvs replaces this token with one SKU per query, or with CommonMethod.GetSqlIn of
        /// the whole list.
        /// </summary>
        private readonly string skuIdPlaceholder = "@skuId";
        private Quantum.Framework.IWmsWorkContext unity;
        private CacheRuleInfo ruleInfo;
        private Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo;
        private string ruleId;
        /// <summary>
        /// Keyed by rule line and replaced on each GetRuleDetails call; GetInvs returns an empty
        /// list for any line not in it, including every line before GetRuleDetails has run.
        /// </summary>
        private Dictionary<allocate_rule_detail, string> detailAllocateSql;
        private List<AllocationRuleInvProvideQtyData> allocateQtyDatas;
        public List<AllocationRuleInvProvideQtyData> AllocateQtyDatas
        {
            get
            {
                if (allocateQtyDatas == null)
                {
                    allocateQtyDatas = new List<AllocationRuleInvProvideQtyData>();
                }
                return allocateQtyDatas;
            }
        }
        /// <summary>
        /// Null for any mode other than Stockup or Allocate.
        /// </summary>
        private string NowExecStep
        {
            get
            {
                if (ExcuteMode == ExcuteMode.Stockup)
                {
                    return "Stockup";
                }
                else if (ExcuteMode == ExcuteMode.Allocate)
                {
                    return "Allocate";
                }
                return null;
            }
        }
        private ExcuteMode ExcuteMode;

        /// <summary>
        /// Made by the container (registered for IAllocationRuleInvProvide): the work context's rule cache,
        /// repository and used-stock record; no rule line has its SQL until GetRuleDetails keeps it.
        /// </summary>
        public AllocationRuleInvProvide(Quantum.Framework.IWmsWorkContext unity)
        {
            this.unity = unity;
            this.ruleInfo = unity.Resolve<CacheRuleInfo>();
            this.repo = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
            this.invUsedService = unity.Resolve<IInvUsedService>();
            this.detailAllocateSql = new Dictionary<allocate_rule_detail, string>();
        }

        #endregion

        #region ISkuInvProvide

        /// <summary>
        /// The rule is added to the shared rule cache so that GetRuleDetails can build its lines
        /// from it; the mode chosen here becomes NowExecStep.
        /// </summary>
        public void Register(string ruleId, ExcuteMode ExcuteMode = ExcuteMode.Allocate)
        {
            this.ruleId = ruleId;
            ruleInfo.AddAllocateRules(new[] { ruleId });
            this.ExcuteMode = ExcuteMode;
        }

        #endregion

        #region custom

        private IInvUsedService invUsedService;

        /// <summary>
        /// 设置各sku的分配数量数据
        /// </summary>
        /// <param name="allocateQtyDatas"></param>
        public void SetAllocateQtyDatas(List<AllocationRuleInvProvideQtyData> allocateQtyDatas)
        {
            // Keeps the caller's list itself; passing null makes the next AllocateQtyDatas read
            // start a fresh empty list.
            this.allocateQtyDatas = allocateQtyDatas;
        }

        /// <summary>
        /// 获取明细对应的sku列表需求库存库存量
        /// </summary>
        /// <param name="detail"></param>
        /// <param name="skuIds"></param>
        /// <returns></returns>
        public List<vinventory> GetInvs(allocate_rule_detail detail, List<string> skuIds)
        {
            // Query, then filter, then sort, so the sort only sees rows that still have stock and
            // pass the difference condition.
            if (detailAllocateSql.ContainsKey(detail))
            {
                var invs = GetSkuInvs(detail, skuIds);
                invs = Filter(detail, skuIds, invs);
                invs = Sort(detail, skuIds, invs);
                return invs;
            }
            return new List<vinventory>();
        }

        /// <summary>
        /// The registered rule's active lines in their execution order, each with its stock SQL kept for GetInvs. The SQL is
        /// the order allocation's (OutboundCommonMethod.AllocateDetailMethod: the line's location, strategy, rotation and
        /// constraint conditions) for the owner and the lot (only its tracked fields when given), with the SKU left as the
        /// @skuId placeholder and a strategy's @ALLOCATEDQTY left in (isSupportAlloatedQty false) for GetSkuInvs to fill per
        /// SKU; the line's order/stock difference is then applied by FilterByInvQtyDiff.
        /// </summary>
        public List<allocate_rule_detail> GetRuleDetails(string ownerId, SCM.WMS7.DTO.Query.LotAttributeDTO lot = null, string[] trackingLotFields = null, string rotationRuleId = null)
        {
            var lotCondition = new SCM.WMS7.DTO.Query.LotAttributeDTO();
            if (lot != null)
            {
                lotCondition.Extend(lot, string.Empty, false, null, trackingLotFields);
            }
            var method = new SCM.WMS7.Service.Outbound.OutboundCommonMethod(unity);
            method.SetRuleData(ruleInfo);
            method.SetAssignRotationRule(rotationRuleId);
            detailAllocateSql = method.AllocateDetailMethod(ruleId, lotCondition, 0, unity, unity.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext>>(),
                execstep: NowExecStep, ownerId: ownerId, skuIds: new List<string> { skuIdPlaceholder }, isSupportAlloatedQty: false);
            // Read from the same method object that built the SQL, so the rotation rows match the
            // lines just returned.
            rotationRuleDetails = method.AllocateRotationRuleDetails;
            return detailAllocateSql.Keys.ToList();
        }

        /// <summary>
        /// The rotation rows of the lines whose rotation leads their order (AllocateDetailMethod records them for the lines not
        /// ordered by strategy first).
        /// </summary>
        private Dictionary<allocate_rule_detail, List<rotation_rule_detail>> rotationRuleDetails;

        /// <summary>
        /// Orders the line's stock, gathered over several SKUs (or queries) and reduced by what is already used, by the line's
        /// rotation when the rotation leads (the rule line's ORDER BY); a line ordered by its strategy first keeps the SQL's order.
        /// </summary>
        private List<vinventory> Sort(allocate_rule_detail detail, List<string> skuIds, List<vinventory> invs)
        {
            // Nothing is reordered for a single row or for a line with no rotation rows; rotations
            // apply in EXECUTE_SEQ_NO order.
            if (invs.Count > 1 && rotationRuleDetails != null && rotationRuleDetails.TryGetValue(detail, out var rotations) && rotations.Count > 0)
            {
                return invs.Sort(rotations.OrderBy(n => n.EXECUTE_SEQ_NO).ToList().ToPageInfos(), new Quantum.Applications.Infrastructure.DataSourceProvide.VInventoryDataSourceProvide());
            }
            return invs;
        }

        private List<vinventory> GetSkuInvs(allocate_rule_detail detail, List<string> skuIds)
        {
            List<vinventory> invs = null;
            // Each SKU has its own quantity, so the SQL runs once per SKU. For example, with
            // skuIds A and B and a quantity of 10 for A only, one query runs with A and 10, and B
            // adds nothing. Without @ALLOCATEDQTY, one query covers all SKUs.
            if (detailAllocateSql[detail].Contains("@ALLOCATEDQTY"))
            {
                invs = new List<vinventory>();
                foreach (var skuId in skuIds)
                {
                    var allQty = AllocateQtyDatas.FirstOrDefault(n => n.SkuId == skuId);
                    if (allQty != null)
                    {
                        invs.AddRange(repo.SqlQuery<vinventory>(detailAllocateSql[detail].Replace(skuIdPlaceholder, skuId).Replace("@ALLOCATEDQTY", allQty.Qty.ToString())).ToList());
                    }
                }
            }
            else
            {
                invs = repo.SqlQuery<vinventory>(detailAllocateSql[detail].Replace(skuIdPlaceholder, CommonMethod.GetSqlIn(skuIds))).ToList();
            }
            return invs;
        }

        private List<vinventory> Filter(allocate_rule_detail detail, List<string> skuIds, List<vinventory> invs)
        {
            List<vinventory> removeInvs = new List<vinventory>();
            foreach (var inv in invs)
            {
                // Reduce runs on every row before the zero check, so a row counts as empty only
                // after the used stock is taken off.
                invUsedService.Reduce(inv);
                if (inv.AVAILABLE_QTY == 0)
                {
                    removeInvs.Add(inv);
                }
            }
            if (removeInvs.Count > 0)
            {
                // Rows are removed after the loop because the list cannot change during its
                // foreach.
                invs.RemoveAll(n => removeInvs.Contains(n));
            }


            // With no rows left, or no quantity data to compare against, the difference filter is
            // skipped.
            if (invs.Count == 0 || AllocateQtyDatas.Count == 0)
            {
                return invs;
            }
            invs = FilterByInvQtyDiff(detail, skuIds, invs);
            return invs;
        }

        private List<vinventory> FilterByInvQtyDiff(allocate_rule_detail detail, List<string> skuIds, List<vinventory> invs)
        {
            if (!string.IsNullOrEmpty(detail.ORDER_INV_DIFF_SC))
            {
                // Every '0' character is removed and the result trimmed, so "> 0" becomes ">". The
                // operator then compares AVAILABLE_QTY with the SKU's quantity: with a quantity of
                // 10, ">" keeps rows above 10. An unrecognised operator returns the rows
                // unfiltered.
                var condition = detail.ORDER_INV_DIFF_SC.Replace("0", string.Empty).Trim();
                var result = new List<vinventory>();
                var queryModel = new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel();
                Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem conditionItem = new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
                {
                    Field = nameof(vinventory.AVAILABLE_QTY),
                };
                queryModel.Items.Add(conditionItem);
                switch (condition)
                {
                    case "=":
                    case "==":
                        conditionItem.Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal;
                        break;
                    case "<>":
                    case "!=":
                        conditionItem.Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.NotEqual;
                        break;
                    case ">":
                        conditionItem.Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.GreaterThan;
                        break;
                    case "<":
                        conditionItem.Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.LessThan;
                        break;
                    default:
                        return invs;
                }

                // Rows for SKUs without a quantity entry are dropped here. The result is grouped
                // in skuIds order. AddRange runs each query at once, so reusing conditionItem with
                // a new Value for the next SKU does not change rows already taken.
                foreach (var skuId in skuIds)
                {
                    var allQty = AllocateQtyDatas.FirstOrDefault(n => n.SkuId == skuId);
                    if (allQty != null)
                    {
                        conditionItem.Value = allQty.Qty;
                        result.AddRange(invs.AsQueryable().Where(n => n.SKU_ID == skuId).Where(queryModel));
                    }
                }
                invs = result;
            }
            return invs;
        }
        #endregion
    }
}
