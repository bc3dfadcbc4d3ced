/*
 * Looks up available inventory for a wave's multi-lot store stock-up, keyed by SKU id. GetAllInvs
 * works out each SKU's allocate and rotation rule ids, with the SKU rule first and the owner's as
 * fallback. It loads those rule details in one query each, groups SKUs that share the same
 * allocate-first flag and rotation rule under one key, and fetches stock once per group. Plain
 * stock queries go through GetInvSearch, which keeps the owner's "OK" rows with positive available
 * quantity, optionally limited to the template's location usages, and then through Filters, which
 * applies the FilterLocIds whitelist when IsFilterLoc is set. The remaining helpers build that
 * location list from the wave template's filters, check that a filter array holds one distinct
 * value, choose the distribution rule id, and validate the customer ids.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.MapperEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Basic;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO;
using SCM.WMS7.Model.Dics;
using SCM.WMS7.Service.Outbound;
using RuleSetValue = Quantum.FrameWorkCore.WebUI.RuleSetValue;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy
{
    /// <summary>
    /// 无条件多批次备货
    /// </summary>
    /// <remarks>它需要与指定批次属性备货有所区分。</remarks>
    public partial class ShippingWaveStoreMulitLotStockupStrategy : ShippingWaveStockupModeStrategyBase, IShippingWaveStockupModeStrategy
    {
        /// <summary>
        /// 获取所有库存信息
        /// </summary>
        /// <param name="detailGroupCustomer">波次明细内容信息</param>
        /// <param name="owner">货主</param>
        /// <param name="skuOrderDetails">SKU出库明细</param>
        /// <param name="lot">批次属性</param>
        /// <param name="lotGroupInfo">批次属性工作组信息</param>
        Dictionary<string, List<vinventory>> GetAllInvs(List<WaveOrderStockupDetail>detailGroupCustomer,owner owner,Dictionary<string, List<v_shipping_detail_list>> skuOrderDetails, LotAttributeDTO lot, LotGroupInfo lotGroupInfo)
        {
            //获取关联的分配规则
            Dictionary<string, SkuRuleIdInfo> skuRuleInfos = new Dictionary<string, SkuRuleIdInfo>();
            // Both detail lists stay null when no SKU resolves a rule id of that kind, so every
            // later read checks for null first.
            List<allocate_rule_detail> allocateRuleDetails = null;
            List<rotation_rule_detail> rotationRuleDetails = null;
            List<string> allocateRuleIds = new List<string>();
            List<string> rotationRuleIds = new List<string>();

            // The SKUs handled come only from the lot group; each is looked up again in
            // skuRuleInfos and, on the inventory-filter path, in skuOrderDetails, so each must be
            // a key there.
            List<string> newSkuIds = lotGroupInfo.SkuIds;
            foreach (string skuId in newSkuIds)
            {
                // skuRule is read without a null check, so a rule is expected for every SKU in the
                // group.
                sku_rule skuRule = ownerInfo.GetSkuRule(SkuOwnerId, skuId);
                string allocateRuleId = null;
                // The SKU's own rule id wins and the Owner property's id is the fallback; if both
                // are empty the id stays null and the SKU joins the no-rule group.
                if (!string.IsNullOrEmpty(skuRule.ALLOCATE_RULE_ID))
                    allocateRuleId = skuRule.ALLOCATE_RULE_ID;
                else if (!string.IsNullOrEmpty(Owner.ALLOCATE_RULE_ID))
                    allocateRuleId = Owner.ALLOCATE_RULE_ID;
                string rotationRuleId = null;
                if (!string.IsNullOrEmpty(skuRule.ROTATION_RULE_ID))
                    rotationRuleId = skuRule.ROTATION_RULE_ID;
                else if (!string.IsNullOrEmpty(Owner.ROTATION_RULE_ID))
                    rotationRuleId = Owner.ROTATION_RULE_ID;
                // Ids are de-duplicated so the Contains query below lists each rule id once.
                if (!string.IsNullOrEmpty(allocateRuleId) && !allocateRuleIds.Contains(allocateRuleId))
                    allocateRuleIds.Add(allocateRuleId);
                if (!string.IsNullOrEmpty(rotationRuleId) && !rotationRuleIds.Contains(rotationRuleId))
                    rotationRuleIds.Add(rotationRuleId);
                // Add throws if lotGroupInfo.SkuIds repeats a SKU id.
                skuRuleInfos.Add(skuId, new SkuRuleIdInfo
                {
                    ALLOCATE_RULE_ID = allocateRuleId,
                    ROTATION_RULE_ID = rotationRuleId,
                });
            }
            // No query is sent when no SKU resolved an allocate rule id.
            if (allocateRuleIds.Count > 0) 
            {
                allocateRuleDetails = repo.GetByQuery<allocate_rule_detail>(n => allocateRuleIds.Contains(n.ALLOCATE_RULE_ID));
            }
            if (rotationRuleIds.Count > 0)
            {
                rotationRuleDetails = repo.GetByQuery<rotation_rule_detail>(n => rotationRuleIds.Contains(n.ROTATION_RULE_ID));
            }

            Dictionary<string, List<vinventory>> allInvInfos = null;

            // Three paths follow: the stock-up rule has inventory filters; some allocate or
            // rotation rule details were found; or neither, where all SKUs are read in one plain
            // query.
            if (service.StockupRuleHasInvFilter)//如果备货规则库存过滤条件大于0
            {
                //需要根据客户默认属性的规则来获取数据
                List<stockup_rule_detail> filters = service.StockupRuleInvFilters;
                //获取过滤字段ID信息
                List<string> invFilters = filters.Select(n => n.FIELD_ID).ToList();

                allInvInfos = new Dictionary<string, List<vinventory>>();
                // pre is shared by the loop below but is built only for the empty-key group, and
                // at most one such key exists.
                DefaultLambdaExpression<vinventory> pre = new DefaultLambdaExpression<vinventory>();

                Dictionary<string, SkuRuleIdDetailInfo> dicOrder = new Dictionary<string, SkuRuleIdDetailInfo>();
                //生成SKU规则信息
                foreach (string skuId in newSkuIds)
                {
                    // The indexer throws KeyNotFoundException if the order details lack this SKU.
                    List<v_shipping_detail_list> orderDetails = skuOrderDetails[skuId];

                    allocate_rule_detail strategyValue = null;
                    List<rotation_rule_detail> lstRotationStrategyValue = null;
                    SkuRuleIdInfo skuRuleInfo = skuRuleInfos[skuId];


                    string key = null;
                    bool? isAllocateStrategyFirst;
                    isAllocateStrategyFirst = null;

                    if (allocateRuleDetails != null && !string.IsNullOrEmpty(skuRuleInfo.ALLOCATE_RULE_ID))
                    {
                        // Only the first detail row of the allocate rule is consulted for the
                        // allocate-first flag.
                        strategyValue = allocateRuleDetails.FirstOrDefault(n => n.ALLOCATE_RULE_ID == skuRuleInfo.ALLOCATE_RULE_ID);
                        if (strategyValue != null)
                            isAllocateStrategyFirst = "Y".Equals(strategyValue.IS_ALLOCATE_STRATEGY_FIRST);
                    }
                    if (rotationRuleDetails != null && !string.IsNullOrEmpty(skuRuleInfo.ROTATION_RULE_ID))
                    {
                        lstRotationStrategyValue = rotationRuleDetails.Where(n => n.ROTATION_RULE_ID == skuRuleInfo.ROTATION_RULE_ID).ToList();
                    }
                    // A SKU gets a rule key when its allocate rule has a detail row or its
                    // rotation rule has at least one detail row; otherwise it falls into the
                    // empty-key group.
                    if (isAllocateStrategyFirst != null || (lstRotationStrategyValue != null && lstRotationStrategyValue.Count > 0)) 
                    {
                        // For example, allocate-first "Y" with rotation rule R1 gives "|True|R1|",
                        // no allocate detail with R1 gives "||R1|", and "N" with no rotation gives
                        // "|False||".
                        key = GenerateInvKey(isAllocateStrategyFirst, skuRuleInfo.ROTATION_RULE_ID);
                    }
                    else 
                    {
                        key = string.Empty;
                    }
                    // The first SKU with a key fixes the group's flag and rotation list; later
                    // SKUs share them safely because the key encodes both the flag and the
                    // rotation rule id.
                    if (!dicOrder.ContainsKey(key)) 
                    {
                        dicOrder.Add(key, new SkuRuleIdDetailInfo 
                        {
                            IS_Allocate_Strategy_First = isAllocateStrategyFirst,
                            ROTATION_RULE_DETAIL_LIST = lstRotationStrategyValue,
                            SKU_ID_LIST = new List<string>(),
                        });
                    }
                    dicOrder[key].SKU_ID_LIST.Add(skuId);
                }

                allInvInfos = new Dictionary<string, List<vinventory>>();
                //根据不同规则获取不同的数据信息
                foreach (KeyValuePair<string, SkuRuleIdDetailInfo> kvr in dicOrder)
                {
                    // The empty-key group has no rule ordering, so it uses the plain search,
                    // narrowed by the lot attributes when a lot is given.
                    if (string.IsNullOrEmpty(kvr.Key))
                    {
                        IQueryable<vinventory> search = GetInvSearch(kvr.Value.SKU_ID_LIST);
                        if (lot != null)
                        {
                            //按批次属性过滤库存
                            vinventory lotInv = new vinventory();
                            // Copies the lot attribute values onto a blank vinventory so pre.Build
                            // can turn them into a predicate over inventory rows.
                            SCM.WMS7.DTO.AutoMapper.Extend<vinventory, LotAttributeDTO>(lotInv, lot, string.Empty, false, null);
                            pre.Build(lotInv);
                            search = search.Where(pre.GetExpression());
                        }
                        // Rows are grouped in memory; SKUs without stock get no entry, and Add
                        // cannot clash because each SKU sits in exactly one group.
                        foreach (var group in search.ToList().GroupBy(n => n.SKU_ID))
                        {
                            allInvInfos.Add(group.Key, group.ToList());
                        }
                    }
                    else
                    {
                        // The nullable flag becomes "Y" only when true; both false and null pass
                        // "N" to GetVinventory.
                        string areAllocateStrategyFirst = "N";
                        if (kvr.Value.IS_Allocate_Strategy_First != null)
                        {
                            if (kvr.Value.IS_Allocate_Strategy_First.Value)
                                areAllocateStrategyFirst = "Y";
                        }
                        // A single-SKU group stores its result directly, even when empty; a
                        // multi-SKU group is split by SKU_ID, so SKUs with no rows are absent.
                        if (kvr.Value.SKU_ID_LIST.Count == 1)
                        {

                            List<vinventory> actual = GetVinventory(kvr.Value.SKU_ID_LIST[0], areAllocateStrategyFirst, kvr.Value.ROTATION_RULE_DETAIL_LIST, lot);
                            allInvInfos.Add(kvr.Value.SKU_ID_LIST[0], actual);
                        }
                        else
                        {
                            List<vinventory> actual = GetVinventory(kvr.Value.SKU_ID_LIST, areAllocateStrategyFirst, kvr.Value.ROTATION_RULE_DETAIL_LIST, lot);
                            foreach (var group in actual.GroupBy(n => n.SKU_ID))
                            {
                                allInvInfos.Add(group.Key, group.ToList());
                            }
                        }
                    }
                }
            }
            else if ((allocateRuleDetails != null && allocateRuleDetails.Count > 0) || (rotationRuleDetails != null && rotationRuleDetails.Count > 0))
            {
                //需要根据客户默认属性的规则来获取数据
                Dictionary<string, SkuRuleIdDetailInfo> dicOrder = new Dictionary<string, SkuRuleIdDetailInfo>();
                //生成SKU规则信息
                foreach (KeyValuePair<string, SkuRuleIdInfo> skuRuleInfo in skuRuleInfos)
                {
                    // This path builds the same rule groups but iterates skuRuleInfos and never
                    // reads skuOrderDetails.
                    allocate_rule_detail strategyValue = null;
                    List<rotation_rule_detail> lstRotationStrategyValue = null;
                    string key = null;
                    bool? isAllocateStrategyFirst;
                    isAllocateStrategyFirst = null;
                    if (allocateRuleDetails != null && !string.IsNullOrEmpty(skuRuleInfo.Value.ALLOCATE_RULE_ID))
                    {
                        strategyValue = allocateRuleDetails.FirstOrDefault(n => n.ALLOCATE_RULE_ID == skuRuleInfo.Value.ALLOCATE_RULE_ID);
                        if (strategyValue != null)
                            isAllocateStrategyFirst = "Y".Equals(strategyValue.IS_ALLOCATE_STRATEGY_FIRST);
                    }
                    if (rotationRuleDetails != null && !string.IsNullOrEmpty(skuRuleInfo.Value.ROTATION_RULE_ID))
                    {
                        lstRotationStrategyValue = rotationRuleDetails.Where(n => n.ROTATION_RULE_ID == skuRuleInfo.Value.ROTATION_RULE_ID).ToList();
                    }
                    if (isAllocateStrategyFirst != null || (lstRotationStrategyValue != null && lstRotationStrategyValue.Count > 0))
                    {
                        key = GenerateInvKey(isAllocateStrategyFirst, skuRuleInfo.Value.ROTATION_RULE_ID);
                    }
                    else
                    {
                        key = string.Empty;
                    }
                    if (!dicOrder.ContainsKey(key))
                    {
                        dicOrder.Add(key, new SkuRuleIdDetailInfo
                        {
                            IS_Allocate_Strategy_First = isAllocateStrategyFirst,
                            ROTATION_RULE_DETAIL_LIST = lstRotationStrategyValue,
                            SKU_ID_LIST = new List<string>(),
                        });
                    }
                    dicOrder[key].SKU_ID_LIST.Add(skuRuleInfo.Key);
                }

                allInvInfos = new Dictionary<string, List<vinventory>>();
                //根据不同规则获取不同的数据信息
                foreach (KeyValuePair<string, SkuRuleIdDetailInfo> kvr in dicOrder)
                {
                    if (string.IsNullOrEmpty(kvr.Key))
                    {
                        IQueryable<vinventory> search = null;
                        // Unlike the inventory-filter path, the empty-key group here goes through
                        // GetInvs, so the lot attributes are not applied to it.
                        Dictionary<string, List<vinventory>> dicObj = GetInvs(kvr.Value.SKU_ID_LIST, ref search);
                        // When the empty key is the only group, its dictionary becomes the whole
                        // result and the loop stops.
                        if (dicOrder.Count == 1)
                        {
                            allInvInfos = dicObj;
                            break;
                        }
                        foreach (KeyValuePair<string, List<vinventory>> kv in dicObj)
                        {
                            allInvInfos.Add(kv.Key, kv.Value);
                        }
                    }
                    else
                    {
                        string areAllocateStrategyFirst = "N";
                        if (kvr.Value.IS_Allocate_Strategy_First != null)
                        {
                            if (kvr.Value.IS_Allocate_Strategy_First.Value)
                                areAllocateStrategyFirst = "Y";
                        }

                        if (kvr.Value.SKU_ID_LIST.Count == 1)
                        {
                            List<vinventory> actual = GetVinventory(kvr.Value.SKU_ID_LIST[0], areAllocateStrategyFirst, kvr.Value.ROTATION_RULE_DETAIL_LIST, lot);
                            allInvInfos.Add(kvr.Value.SKU_ID_LIST[0], actual);
                        }
                        else
                        {
                            List<vinventory> actual = GetVinventory(kvr.Value.SKU_ID_LIST, areAllocateStrategyFirst, kvr.Value.ROTATION_RULE_DETAIL_LIST, lot);
                            foreach (var group in actual.GroupBy(n => n.SKU_ID))
                            {
                                allInvInfos.Add(group.Key, group.ToList());
                            }
                        }
                    }
                }
            }
            else
            {
                //获取库存数据
                IQueryable<vinventory> search = null;
                // With no rules at all, every SKU is read in one query without lot filtering.
                allInvInfos = GetInvs(newSkuIds, ref search);
            }
            // The result can be null only if no branch assigned it, which none of the three paths
            // allows; SKUs without stock may be missing from it.
            return allInvInfos;
        }

        /// <summary>
        /// The owner's available stock of the SKUs (in the template's stock-up location usages when
        /// it names some), filtered as the wave's location filters say; as the store strategy reads it.
        /// </summary>
        public IQueryable<vinventory> GetInvSearch(List<string> skuIds)
        {
            // The values are copied into locals before being captured by the query expressions
            // below.
            var ownerId = Owner.OWNER_ID;
            var locUsages = LocUsages;
            IQueryable<vinventory> search;
            // With no location usages on the template, stock in any location qualifies.
            if (locUsages != null && locUsages.Count > 0)
            {
                // usageLocs is kept as a query rather than a list, so it is composed into the
                // inventory query's Contains.
                var usageLocs = repo.GetQueryableByQuery<location>(l => locUsages.Contains(l.LOC_USAGE_SC), false).Select(l => l.LOC);
                search = repo.GetQueryableByQuery<vinventory>(s => s.OWNER_ID == ownerId && skuIds.Contains(s.SKU_ID) && usageLocs.Contains(s.LOC) && s.AVAILABLE_QTY > 0 && s.SKU_PROPERTY == "OK", false);
            }
            else
            {
                search = repo.GetQueryableByQuery<vinventory>(s => s.OWNER_ID == ownerId && skuIds.Contains(s.SKU_ID) && s.AVAILABLE_QTY > 0 && s.SKU_PROPERTY == "OK", false);
            }
            // The location whitelist is applied last, on top of the owner, SKU, quantity and
            // property conditions.
            return Filters(search);
        }
        /// <summary>
        /// 获取库存
        /// </summary>
        /// <param name="skuIds">可用SKU编号集合</param>
        /// <param name="search">查询库存集合</param>
        public Dictionary<string, List<vinventory>> GetInvs(List<string> skuIds, ref IQueryable<vinventory> search)
        {
            // search is returned through ref so callers can reuse the composed query; rows are
            // then grouped by SKU_ID into lists.
            search = GetInvSearch(skuIds);
            return search.GroupBy(n=>n.SKU_ID).ToDictionary(n => n.Key, n => n.ToList());
        }
        /// <summary>
        /// 生成过滤库位
        /// </summary>
        /// <returns>过滤库位集合</returns>
        List<string> GenerateLocFilters()
        {
            //获取备货规则中的库存过滤条件
            List<wave_template_location_filter> wtf = repo.GetByQuery<wave_template_location_filter>(s => s.WAVE_TEMPLATE_ID == Template.WAVE_TEMPLATE_ID);
            // With no template location filters the method returns null rather than an empty list.
            if (wtf.Count > 0)
            {
                string where = QtRuleSet.BuildSqlWhereByRule(
                    wtf.Select(s => new RuleSetValue()
                    {
                        // LINE_ID becomes the rule sort order; Convert.ToInt32 throws if it is not
                        // numeric.
                        SortId = Convert.ToInt32(s.LINE_ID),
                        FiledValue = s.WAVE_FILTER_FIELD,
                        Group = s.WAVE_GROUP,
                        Logic = s.WAVE_LOGIC,
                        Op = s.OPERATOR,
                        Val = s.WAVE_FILTER_VALUE
                    }).ToList()
                ).ToString();
                // The rule set yields a where-clause string that Dynamic LINQ applies to
                // locations, and the matching LOC codes are returned.
                return unitofWork.DataContext.locations.Where(where).Select(n => n.LOC).ToList();
            }
            return null;
        }
        /// <summary>
        /// 过滤库位
        /// </summary>
        /// <param name="search">查询库存集合</param>
        public IQueryable<vinventory> Filters(IQueryable<vinventory> search)
        {
            // When IsFilterLoc is false the query is returned untouched; when true only rows whose
            // LOC is in FilterLocIds remain, and the other three overloads follow the same rule.
            if (IsFilterLoc)
            {
                //过滤库位
                return search.Where(n => FilterLocIds.Contains(n.LOC));
            }
            return search;
        }
        /// <summary>
        /// 过滤库位
        /// </summary>
        /// <param name="search">查询库存集合</param>
        public List<vinventory> Filters(List<vinventory> search)
        {
            if (IsFilterLoc)
            {
                //过滤库位
                return search.Where(n => FilterLocIds.Contains(n.LOC)).ToList();
            }
            return search;
        }
        /// <summary>
        /// 过滤库位
        /// </summary>
        /// <param name="search">查询库存集合</param>
        public IQueryable<shipping_stockup_detail> Filters(IQueryable<shipping_stockup_detail> search)
        {
            if (IsFilterLoc)
            {
                //过滤库位
                return search.Where(n => FilterLocIds.Contains(n.LOC));
            }
            return search;
        }
        /// <summary>
        /// 过滤库位
        /// </summary>
        /// <param name="search">查询库存集合</param>
        public List<shipping_stockup_detail> Filters(List<shipping_stockup_detail> search)
        {
            if (IsFilterLoc)
            {
                //过滤库位
                return search.Where(n => FilterLocIds.Contains(n.LOC)).ToList();
            }
            return search;
        }
        /// <summary>
        /// 生成生产查询的key
        /// </summary>
        /// <param name="isAllocateStrategyFirst">是否分配优先</param>
        /// <param name="rotationRuleId">轮拣规则ID</param>
        /// <returns>查询的key</returns>
        private static string GenerateInvKey(bool? isAllocateStrategyFirst, string rotationRuleId)
        {
            // The pipes keep the flag and the rotation id apart, so a null flag still gives a key
            // distinct from the empty key used for SKUs without rules.
            return string.Format("|{0}|{1}|", isAllocateStrategyFirst, rotationRuleId);
        }
        /// <summary>
        /// 判断过滤值是否有效
        /// </summary>
        /// <param name="filterValues">过滤值</param>
        bool IsValidFilterValue(object[] filterValues)
        {
            // A null or empty array is invalid.
            if (filterValues == null || filterValues.Count() == 0)
                return false;

            // An array holding only nulls counts as valid.
            object firstValue = filterValues.FirstOrDefault(n => n != null);
            if (firstValue == null)
                return true;
            // Strings: nulls and empties are dropped, the first distinct value is written back
            // into slot 0, and validity means exactly one distinct value; for example ["A", null,
            // "A"] gives true with [0]="A", while ["A","B"] gives false.
            if (firstValue is string)
            {
                var allvalue = filterValues.Select(n => Convert.ToString(n)).Where(n => !string.IsNullOrEmpty(n)).Distinct();
                if (allvalue.Count() > 0)
                {
                    filterValues[0] = allvalue.First();
                }
                return allvalue.Count() == 1;
            }
            // Nulls are dropped before the distinct check, so [1m, null, 1m] is valid with [0]=1m.
            if (firstValue is decimal?)
            {
                var allvalue = filterValues.Select(n => n as decimal?).Where(n => n.HasValue).Distinct();
                if (allvalue.Count() > 0)
                {
                    filterValues[0] = allvalue.First();
                }
                return allvalue.Count() == 1;
            }
            if (firstValue is decimal)
            {
                var allvalue = filterValues.Select(n => Convert.ToDecimal(n)).Distinct();
                if (allvalue.Count() > 0)
                {
                    filterValues[0] = allvalue.First();
                }
                return allvalue.Count() == 1;
            }
            // Dates follow the same rule: nulls dropped, first value written to slot 0, valid only
            // with exactly one distinct value.
            if (firstValue is DateTime?)
            {
                var allvalue = filterValues.Select(n => n as DateTime?).Where(n => n.HasValue).Distinct();
                if (allvalue.Count() > 0)
                {
                    filterValues[0] = allvalue.First();
                }
                return allvalue.Count() == 1;
            }
            if (firstValue is DateTime)
            {
                var allvalue = filterValues.Select(n => Convert.ToDateTime(n)).Distinct();
                if (allvalue.Count() > 0)
                {
                    filterValues[0] = allvalue.First();
                }
                return allvalue.Count() == 1;
            }
            // Other types are accepted without comparing values.
            return true;
        }
        /// <summary>
        /// 获取分配规则
        /// </summary>
        /// <param name="owner">波次关联的货主</param>
        /// <returns>分配规则编号</returns>
        string GetDistributeRuleId(owner owner)
        {
            // The wave template's distribution rule overrides the owner's; the owner's is used
            // only when the template's is empty.
            if (string.IsNullOrEmpty(service.Template.DISTRIBUTE_RULE_ID))
                return owner.DISTRIBUTE_RULE_ID;
            return service.Template.DISTRIBUTE_RULE_ID;
        }
        /// <summary>
        /// 检查分配规则
        /// </summary>
        /// <param name="distriRuleId">分配规则编号</param>
        void CheckDistributeRule(string distriRuleId)
        {
            // A missing rule id stops the wave with a localized BusinessException.
            if (string.IsNullOrEmpty(distriRuleId))
                throw new BusinessException(C.R("ShippingWaveStockupModeStrategy_000006"));
        }
        /// <summary>
        /// 检查数据有效性
        /// </summary>
        /// <remarks>客户编号，不允许存在空值</remarks>
        void CheckCustomers()
        {
            // Any null or empty customer id aborts before the count check.
            if (customerIds.Any(n => string.IsNullOrEmpty(n)))
            {
                throw new BusinessException(C.R("ShippingWaveStockupModeStrategy_000007"));
            }
            // A count mismatch throws, and the message lists the Customers ids that are not in
            // customerIds.
            if (customerIds.Count != Customers.Count)//Customers被解绑的客户还是在列表中
            {
                var ss = Customers.Select(n => n.CUSTOMER_ID).Except(customerIds);
                throw new BusinessException(string.Format(C.R("ShippingWaveStockupModeStrategy_000008"),String.Join(",",ss)));
            }
        }
    }
}
