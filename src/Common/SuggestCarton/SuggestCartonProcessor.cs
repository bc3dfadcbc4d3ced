/*
 * Suggests carton types for one shipping order. Init registers the order with the cached order
 * data and clears the per-order caches. CalcSuggestCartonTypes then checks the order, its SKU
 * quantities, the owner's carton rule and the rule itself. It groups the order's SKUs, keeping
 * mutually exclusive SKUs apart when the rule asks for it, and gives each group a priority list of
 * candidate cartons. The first candidate list with a fitting carton gives the smallest fit by
 * volume, dimensions and weight. Active cartons are loaded once per order, and the order carrier's
 * constraint values overwrite their properties at load time.
 */
using Quantum.FrameWorkCore.WebUI.AttributeTool;
using AutoMapper;
using Dapper;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.SkuMutex;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SCM.WMS7.Service.Common.SuggestCarton
{
    /// <summary>
    /// 推荐箱型计算处理器
    /// </summary>
    public partial class SuggestCartonProcessor
    {
        private CrudRepositoryBase repo;
        private CacheOwnerInfo ownerInfo;
        /// <summary>
        /// Read by Order, SkuQtyMap and the carrier lookup, so Init must register the order id
        /// before any of them are used.
        /// </summary>
        private CacheShippingOrderRelatedData orderRelatedData;
        /// <summary>
        /// Registered with the owner's CARTON_RULE_ID inside CalcSuggestCartonTypes; Rule reads
        /// through it, so Rule is only meaningful after that registration.
        /// </summary>
        private ICacheCartonRuleRelatedData ruleRelatedData;
        /// <summary>
        /// After InitSku, HasMutexSku and MutexSkuIds describe the SKU last initialized, so
        /// GroupMutexSkuIds reads them right after each InitSku call.
        /// </summary>
        private SkuReviewMutexService skuMutexService;
        private IConstraintService constraintService;

        /// <summary>
        /// Per-order state: orderId is used only in error messages, and the two lazily filled
        /// caches below stay null until first read and are cleared by Init.
        /// </summary>
        private string orderId;
        private Dictionary<string, decimal> skuQtyMap;
        private List<carton> cartons;

        /// <summary>
        /// Only stores collaborators; no order is registered here, so Init has to run before
        /// CalcSuggestCartonTypes.
        /// </summary>
        public SuggestCartonProcessor(CrudRepositoryBase repo, CacheOwnerInfo ownerInfo, CacheShippingOrderRelatedData orderRelatedData, ICacheCartonRuleRelatedData ruleRelatedData, SkuReviewMutexService skuMutexService, IConstraintService constraintService)
        {
            this.repo = repo;
            this.ownerInfo = ownerInfo;
            this.orderRelatedData = orderRelatedData;
            this.ruleRelatedData = ruleRelatedData;
            this.skuMutexService = skuMutexService;
            this.constraintService = constraintService;
        }

        /// <summary>The quantity of each SKU the order asks for (its lines' ORDER_QTY by SKU_ID).</summary>
        private Dictionary<string, decimal> GetSkuQtyMap()
        {
            // Several lines for the same SKU are summed, and a null ORDER_QTY counts as 0; for
            // example, lines A=3, A=null and A=2 give A=5. With no details the map is empty, which
            // CheckStockupOrPickDetailExist rejects.
            return orderRelatedData.GetDetails().GroupBy(x => x.SKU_ID).ToDictionary(x => x.Key, x => x.Sum(d => d.ORDER_QTY.GetValueOrDefault()));
        }

        #region Cache objects
        private shipping_order Order
        {
            get { return orderRelatedData.GetOrder(); }
        }

        private owner Owner
        {
            // May be null when the owner lookup finds nothing; CheckOwnerIsSetCartonRule guards
            // that case with a null-conditional.
            get { return ownerInfo.GetOwner(Order.OWNER_ID, false); }
        }

        private carton_rule Rule
        {
            get { return ruleRelatedData.Get(); }
        }

        private string[] SizeConstraints
        {
            // Split again on every read; FilterByLWH and FilterByWeight look for the
            // SizeConstraint ordinal codes among these entries exactly as split.
            get { return Rule.SIZE_CONSTRAINT.Split(","); }
        }

        /// <summary>
        /// Loaded once per order and reset by Init.
        /// </summary>
        private Dictionary<string, decimal> SkuQtyMap
        {
            get
            {
                // Filled on first read and kept until Init clears it, so every check and grouping
                // step sees the same quantities.
                if (skuQtyMap is null)
                {
                    skuQtyMap = GetSkuQtyMap();
                }
                return skuQtyMap;
            }
        }

        private List<carton> Cartons
        {
            get
            {
                if (cartons is null)
                {
                    // Only active cartons are loaded. The carrier overrides are applied to these
                    // same objects before they are cached, so every later reader of Cartons sees
                    // the overridden limits.
                    cartons = repo.GetByQuery<carton>(x => x.IS_ACTIVE == "Y", true, true);
                    SetCarrierCartonInfo(cartons);
                }
                return cartons;
            }
        }
        #endregion

        /// <summary>
        /// 重新初始化处理器
        /// </summary>
        /// <param name="orderId"></param>
        public void Init(string orderId)
        {
            // Both caches are reset so the next order doesn't reuse the previous order's
            // quantities or cartons adjusted for a different carrier.
            this.orderId = orderId;
            skuQtyMap = null;
            cartons = null;
            orderRelatedData.Register(orderId);
        }

        /// <summary>
        /// 计算推荐箱型
        /// </summary>
        /// <returns></returns>
        public List<string> CalcSuggestCartonTypes()
        {
            // The order must exist before anything reads its details or its owner.
            CheckOrderExist();

            CheckStockupOrPickDetailExist();

            // Checked before Register, because Register takes Owner.CARTON_RULE_ID and would
            // otherwise get a null owner or an empty id.
            CheckOwnerIsSetCartonRule();

            ruleRelatedData.Register(Owner.CARTON_RULE_ID);
            // Runs only after Register, since Rule reads from the just-registered rule cache.
            CheckRuleExist();

            var skuGroups = GetSkuGroups();
            SetGroupCartons(skuGroups);

            return CalcCartonTypes(skuGroups);
        }

        /// <summary>
        /// 计算推荐箱型
        /// </summary>
        /// <returns></returns>
        private List<string> CalcCartonTypes(List<SkuGroup> skuGroups)
        {
            // At most one carton type per SKU group, in group order. A group with no fitting
            // carton adds nothing, and two groups can yield the same type, which then appears
            // twice.
            List<string> result = new List<string>();
            foreach (var skuGroup in skuGroups)
            {
                string cartonType = CalcCartonType(skuGroup);
                if (!string.IsNullOrEmpty(cartonType))
                {
                    result.Add(cartonType);
                }
            }

            // The default is used only when no group found a carton at all. If some groups fit and
            // others don't, the failed groups get no default, and the result stays empty when the
            // rule has no default either.
            if (!result.Any() && !string.IsNullOrEmpty(Rule.FAIL_DEFAULT_CARTON_TYPE))
            {
                result.Add(Rule.FAIL_DEFAULT_CARTON_TYPE);
            }
            return result;
        }

        /// <summary>
        /// 计算推荐箱型
        /// </summary>
        /// <returns></returns>
        private string CalcCartonType(SkuGroup skuGroup)
        {
            // Computed once per group and reused for every candidate list.
            var skuData = GenerateSkuData(skuGroup);

            // Candidate lists are tried in priority order, rule cartons first and the rest second.
            // The first list with any fit wins, even if a later list holds a smaller carton.
            foreach (var cartonGroup in skuGroup.CartonGroups)
            {
                var suggestCarton = FilterByVolume(cartonGroup, skuData);
                suggestCarton = FilterByLWH(suggestCarton, skuData);
                suggestCarton = FilterByWeight(suggestCarton, skuData);

                if (suggestCarton.Any())
                {
                    // Smallest effective volume wins, and USE_SEQ breaks ties. For example, A with
                    // a limit of 1000 and factor 0.8 (800) beats B with a limit of 900 and no
                    // factor (900).
                    return suggestCarton.OrderBy(x => GetVolume(x)).ThenBy(x => x.USE_SEQ).First().CARTON_TYPE;
                }
            }

            return null;
        }

        /// <summary>
        /// 体积约束
        /// </summary>
        /// <param name="cartons"></param>
        /// <param name="skuData"></param>
        /// <returns></returns>
        private IEnumerable<carton> FilterByVolume(IEnumerable<carton> cartons, SkuData skuData)
        {
            // Compares the effective volume, scaled by the capacity factor, with the group's total
            // SKU volume. It is lazy and is evaluated when CalcCartonType calls Any.
            return cartons.Where(x => GetVolume(x) >= skuData.TotalVolume);
        }

        /// <summary>
        /// 纵横高约束
        /// </summary>
        /// <param name="cartons"></param>
        /// <param name="skuData"></param>
        /// <returns></returns>
        private IEnumerable<carton> FilterByLWH(IEnumerable<carton> cartons, SkuData skuData)
        {
            // Applied only when SIZE_CONSTRAINT lists this code. Each carton axis is compared with
            // the largest value on the same axis over the group's SKUs, with no rotation, so a
            // 20×10 SKU fails a 10×20 carton.
            if (SizeConstraints.Contains(SizeConstraint.LengthWidthHeight.OrdinalCode()))
            {
                return cartons.Where(x => x.LENGTH >= skuData.MaxLength &&
                                          x.WIDTH >= skuData.MaxWidth &&
                                          x.HEIGHT >= skuData.MaxHeight);
            }

            return cartons;
        }

        /// <summary>
        /// 重量约束
        /// </summary>
        /// <param name="cartons"></param>
        /// <param name="skuData"></param>
        /// <returns></returns>
        private IEnumerable<carton> FilterByWeight(IEnumerable<carton> cartons, SkuData skuData)
        {
            if (SizeConstraints.Contains(SizeConstraint.Weight.OrdinalCode()))
            {
                // Applied only when SIZE_CONSTRAINT lists the weight code; otherwise the input
                // passes through unchanged.
                return cartons.Where(x => GetWeight(x) >= skuData.TotalWeight).ToList();
            }

            return cartons;
        }

        /// <summary>
        /// 获取纸箱体积
        /// </summary>
        /// <param name="ct"></param>
        /// <returns></returns>
        private decimal GetVolume(carton ct)
        {
            // A null VOLUME_LIMIT counts as 0, so such a carton passes the volume filter only when
            // the group's total volume is 0 or less.
            return ct.VOLUME_LIMIT.GetValueOrDefault() * GetRealRatio(ct.CAPACITY_FACTOR);
        }

        /// <summary>
        /// 获取纸箱重量
        /// </summary>
        /// <param name="ct"></param>
        /// <returns></returns>
        private decimal GetWeight(carton ct)
        {
            return ct.WEIGHT_LIMIT.GetValueOrDefault() * GetRealRatio(ct.WEIGHT_FACTOR);
        }

        private decimal GetRealRatio(decimal? ratio)
        {
            // Only factors strictly between 0 and 1 scale a limit. A null, zero, negative or ≥1
            // factor leaves it unchanged, so 0.9 turns 1000 into 900 while 1.2 keeps 1000.
            if (ratio > 0 && ratio < decimal.One)
            {
                return ratio.Value;
            }

            return decimal.One;
        }

        /// <summary>
        /// 生成Sku数据统计结果
        /// </summary>
        /// <param name="skuGroup"></param>
        /// <returns></returns>
        private SkuData GenerateSkuData(SkuGroup skuGroup)
        {
            // Totals are unit measure times the group's quantity; for example, A (volume 2, qty 3)
            // plus B (volume 5, qty 1) gives 11. Each SKU in Skus has a key in SkuQtyMap because
            // Skus were queried by those keys. A group with no SKU rows gets maxima of 0.
            var result = new SkuData
            {
                TotalVolume = skuGroup.Skus.Sum(x => x.VOLUME * skuGroup.SkuQtyMap[x.SKU_ID]).Value,
                TotalWeight = skuGroup.Skus.Sum(x => x.GROSS_WGT * skuGroup.SkuQtyMap[x.SKU_ID]).Value,
                MaxLength = skuGroup.Skus.Max(x => x.LENGTH).GetValueOrDefault(),
                MaxWidth = skuGroup.Skus.Max(x => x.WIDTH).GetValueOrDefault(),
                MaxHeight = skuGroup.Skus.Max(x => x.HEIGHT).GetValueOrDefault(),
            };
            return result;
        }

        /// <summary>
        /// 设置Sku分组的箱型分组
        /// </summary>
        /// <param name="skuGroups"></param>
        private void SetGroupCartons(List<SkuGroup> skuGroups)
        {
            foreach (var skuGroup in skuGroups)
            {
                // Rebuilt for each group because the rule cartons depend on that group's SKUs.
                skuGroup.CartonGroups = new List<List<carton>>();

                // Must come before AddSurplusCartons, which excludes whatever this step added.
                AddRuleCartons(skuGroup);

                AddSurplusCartons(skuGroup);
            }
        }

        /// <summary>
        /// 添加推荐箱型规则中指定的箱型
        /// </summary>
        /// <param name="skuGroup"></param>
        private void AddRuleCartons(SkuGroup skuGroup)
        {
            var ruleCartons = GetRuleCartons(skuGroup.Skus);
            if (ruleCartons.Any())
            {
                // Added only when non-empty, so an empty list never sits ahead of the surplus
                // list.
                skuGroup.CartonGroups.Add(WmsAutoMapper.Mapper.Map<List<carton>>(ruleCartons));
            }
        }

        /// <summary>
        /// 添加除去规则指定箱型的剩余箱型
        /// </summary>
        /// <param name="skuGroup"></param>
        private void AddSurplusCartons(SkuGroup skuGroup)
        {
            // Flattens the cartons already chosen for this group, which are only the rule cartons
            // at this point.
            var surplusCartons = GetSurplusCartons(skuGroup.CartonGroups.SelectMany(x => x).ToList());
            if (surplusCartons.Any())
            {
                skuGroup.CartonGroups.Add(WmsAutoMapper.Mapper.Map<List<carton>>(surplusCartons));
            }
        }

        /// <summary>
        /// 根据订单的承运商和箱型约束设置重新設定箱型某些属性的值
        /// </summary>
        /// <param name="cartons"></param>
        private void SetCarrierCartonInfo(List<carton> cartons)
        {
            // Keyed by CARTON_ID, so duplicate ids among active cartons would make ToDictionary
            // throw. Carrier constraints for inactive cartons find no key and are ignored.
            if (!cartons.Any())
            {
                return;
            }

            var minCartons = cartons.ToDictionary(x => x.CARTON_ID, x => x);
            foreach (var carrierCarton in GetCarrierCartons())
            {
                if (minCartons.ContainsKey(carrierCarton.CARTON_ID))
                {
                    Extend(minCartons[carrierCarton.CARTON_ID], carrierCarton);
                }
            }
        }

        /// <summary>
        /// 使用承运商箱型约束设置的箱型属性覆盖箱型
        /// </summary>
        /// <param name="carton"></param>
        /// <param name="carrierCarton"></param>
        private void Extend(carton carton, carton_constraint carrierCarton)
        {
            // Only nullable decimal properties of the constraint are copied. Null or non-positive
            // values are skipped because Convert.ToDecimal(null) is 0. A value is written only
            // when carton has a property with the same name.
            var attrInfos = typeof(carton_constraint).GetProperties().Where(x => x.PropertyType == typeof(decimal?)).ToList();
            foreach (var attr in attrInfos)
            {
                var value = attr.GetValue(carrierCarton);
                if (Convert.ToDecimal(value) <= 0)
                {
                    continue;
                }

                var cartonProp = typeof(carton).GetProperty(attr.Name);
                if (cartonProp != null)
                {
                    cartonProp.SetValue(carton, value);
                }
            }
        }

        /// <summary>
        /// 获取订单承运商箱型约束信息
        /// </summary>
        /// <returns></returns>
        private List<carton_constraint> GetCarrierCartons()
        {
            // GetParter may return nothing; without a carrier id no overrides are applied.
            var carrierId = orderRelatedData.GetParter()?.CARRIER_ID;
            if (!string.IsNullOrEmpty(carrierId))
            {
                return repo.GetByQuery<carton_constraint>(x => x.CARRIER_ID == carrierId, true);
            }

            return new List<carton_constraint>();
        }

        /// <summary>
        /// 获取推荐箱型规则中指定箱型
        /// </summary>
        /// <param name="skus"></param>
        /// <returns></returns>
        private List<carton> GetRuleCartons(List<v_sku_list> skus)
        {
            // Rule cartons are used only when CARTON_FIRST is exactly "Y"; otherwise every group
            // has just the surplus list.
            if (Rule.CARTON_FIRST != "Y")
            {
                return new List<carton>();
            }

            List<string> cartonIds = new List<string>();
            // Each carton id is kept once; a rule detail contributes its carton when its SKU
            // conditions match at least one SKU of the group.
            foreach (var item in ruleRelatedData.GetDetails())
            {
                if (!cartonIds.Contains(item.CARTON_ID) && IsMatchSku(item, skus))
                {
                    cartonIds.Add(item.CARTON_ID);
                }
            }
            if (cartonIds.Any())
            {
                // Restricted to active cartons, so rule details pointing at inactive or unknown
                // cartons add nothing.
                return Cartons.Where(x => cartonIds.Contains(x.CARTON_ID)).ToList();
            }

            return new List<carton>();
        }

        /// <summary>
        /// 获取除去规则指定箱型的剩余箱型
        /// </summary>
        /// <param name="firstCartons"></param>
        /// <returns></returns>
        private List<carton> GetSurplusCartons(List<carton> firstCartons)
        {
            // With no rule cartons the full active list is returned as is, not a filtered copy.
            if (firstCartons.Any())
            {
                var firstCartonIds = firstCartons.Select(x => x.CARTON_ID).ToList();
                return Cartons.Where(x => !firstCartonIds.Contains(x.CARTON_ID)).ToList();
            }

            return Cartons;
        }

        /// <summary>
        /// 按需要的方式组合订单中的商品
        /// </summary>
        /// <returns></returns>
        private List<SkuGroup> GetSkuGroups()
        {
            // Only the owner's SKUs that appear on the order; an order SKU missing from v_sku_list
            // has no size or weight in the totals.
            var skus = repo.GetByQuery<v_sku_list>(x => x.OWNER_ID == Order.OWNER_ID && SkuQtyMap.Keys.Contains(x.SKU_ID), true);

            // Splitting happens only when SKU_MUTEX is exactly "Y"; otherwise the whole order is
            // one group sharing SkuQtyMap.
            if (Rule.SKU_MUTEX == "Y")
            {
                return GroupMutexSkuIds(SkuQtyMap.Keys.ToList())
                    .Select(skuIds => new SkuGroup
                    {
                        Skus = skus.Where(x => skuIds.Contains(x.SKU_ID)).ToList(),
                        SkuQtyMap = SkuQtyMap.Where(x => skuIds.Contains(x.Key)).ToDictionary(x=>x.Key,x=>x.Value),
                    }).ToList();
            }

            return new List<SkuGroup>
            {
                new SkuGroup
                {
                    Skus = skus,
                    SkuQtyMap = SkuQtyMap,
                }
            };
        }

        /// <summary>
        /// 按互斥关系组合Sku
        /// </summary>
        /// <param name="skuIds"></param>
        /// <returns></returns>
        private List<List<string>> GroupMutexSkuIds(List<string> skuIds)
        {
            // The first group starts empty and collects every SKU without mutex partners.
            var result = new List<List<string>> { new List<string>() };

            foreach (var skuId in skuIds)
            {
                skuMutexService.InitSku(Order.OWNER_ID, skuId, SkuMutexType.Carton);

                if (skuMutexService.HasMutexSku)
                {
                    // First fit: the SKU joins the first group containing none of its own mutex
                    // SKUs, or else starts a new group. For example, with A and B mutually
                    // exclusive and C free, the order A, B, C gives [[A, C], [B]].
                    if (!TryAddSkuId(skuId, result))
                    {
                        result.Add(new List<string> { skuId });
                    }
                }
                else
                {
                    result.First().Add(skuId);
                }
            }

            return result;
        }

        private bool TryAddSkuId(string skuId, List<List<string>> groups)
        {
            foreach (var group in groups)
            {
                // Only the current SKU's own mutex list is checked against the group's members.
                if (!group.Intersect(skuMutexService.MutexSkuIds).Any())
                {
                    group.Add(skuId);
                    return true;
                }
            }
            return false;
        }

        #region 规则验证
        /// <summary>
        /// 判断商品是否符合箱型规则的Sku约束
        /// </summary>
        /// <param name="rule"></param>
        /// <param name="skus"></param>
        /// <returns></returns>
        private bool IsMatchSku(carton_rule_detail rule, List<v_sku_list> skus)
        {
            // A rule detail with no conditions matches nothing, so it never contributes a carton.
            var conditions = BuildSkuConditions(rule);
            if (conditions.Any())
            {
                var model = new QueryModel { Items = conditions };
                return skus.AsQueryable().Where(model).Any();
            }

            return false;
        }

        /// <summary>
        /// 根据箱型规则生成Sku查询条件
        /// </summary>
        /// <param name="rule"></param>
        /// <returns></returns>
        private List<ConditionItem> BuildSkuConditions(carton_rule_detail rule)
        {
            var conditions = new List<ConditionItem>();
            foreach (var prop in GetSkuConditionProperties())
            {
                // A null property gives an empty string and is skipped. A comma-separated value
                // becomes an In list, so "A,B" gives In [A, B].
                var stringValue = Convert.ToString(prop.GetValue(rule));
                if (!string.IsNullOrEmpty(stringValue))
                {
                    conditions.Add(new ConditionItem
                    {
                        Field = prop.Name,
                        Method = QueryMethod.In,
                        Value = stringValue.Split(',')
                    });
                }
            }

            // Conditions from a referenced constraint are converted through a rule set into search
            // items and appended to the field conditions.
            if (!string.IsNullOrEmpty(rule.CONSTRAINTS_ID))
            {
                var constraintDetails = constraintService.GetDetailsById(rule.CONSTRAINTS_ID);
                if (constraintDetails.Any())
                {
                    var ruleset = constraintDetails.ToRuleSetValue();
                    var model = ruleset.ToSearchQuery();
                    conditions.AddRange(model.Items);
                }
            }

            return conditions;
        }

        /// <summary>
        /// 获取箱型规则中用来匹配Sku的属性
        /// </summary>
        /// <returns></returns>
        private List<PropertyInfo> GetSkuConditionProperties()
        {
            // Field conditions come from the edit DTO properties grouped as "基本信息" that also exist
            // on v_sku_list. Each resulting field therefore names a property on both the rule
            // detail and the SKU view. The reflection runs again for every rule detail.
            List<string> searchPropNames = typeof(CartonRuleDetailEditDTO).GetProperties()
                .Where(x => x.GetCustomAttribute<DTOEditAttribute>()?.GroupName == "基本信息")
                .Select(x => x.Name).ToList();

            List<string> skuPropNames = typeof(v_sku_list).GetProperties()
                .Where(x => searchPropNames.Contains(x.Name)).Select(n => n.Name).ToList();

            return typeof(carton_rule_detail).GetProperties().Where(x => skuPropNames.Contains(x.Name)).ToList();
        }
        #endregion

        /// <summary>
        /// 核对备货/拣货明细是否存在
        /// </summary>
        private void CheckStockupOrPickDetailExist()
        {
            // Empty when the order has no detail lines.
            if (!SkuQtyMap.Any())
            {
                throw new BusinessException(("订单" + orderId + "备货/拣货明细不存在").R());
            }
        }

        /// <summary>
        /// 核对订单是否存在
        /// </summary>
        private void CheckOrderExist()
        {
            if (Order is null)
            {
                throw new BusinessException(("订单" + orderId + "不存在或已被删除").R());
            }
        }

        /// <summary>
        /// 核对货主是否设置了推荐箱型规则
        /// </summary>
        private void CheckOwnerIsSetCartonRule()
        {
            // Also throws when the owner itself wasn't found.
            if (string.IsNullOrEmpty(Owner?.CARTON_RULE_ID))
            {
                throw new BusinessException(("货主" + Order.OWNER_ID + "没有设置箱型推荐规则").R());
            }
        }

        /// <summary>
        /// 核对箱型推荐规则是否存在
        /// </summary>
        private void CheckRuleExist()
        {
            if (Rule is null)
            {
                throw new BusinessException(("箱型推荐规则" + Owner.CARTON_RULE_ID + "不存在或已被删除").R());
            }
        }
    }
}
