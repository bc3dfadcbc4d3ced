/*
 * Extension helpers over CacheOwnerInfo and CacheRuleInfo. Some ask the caches to add the SKU,
 * rule and owner records a warehouse step works with; others pick which allocation or rotation
 * rule applies to one SKU. The outbound helpers first look up the goods owner and do nothing when
 * it is not found, while CacheDistributeConfirmSetting and CacheAllocateRuleInfo go ahead without
 * that check. CacheAllocateRuleInfo gathers rule IDs from the SKU rules and the owner, then
 * follows the rule details to strategy IDs. The two Get…RuleId methods share one order of
 * precedence: an explicitly assigned ID, then the SKU rule, then the document owner's rule.
 */
using SCM.WMS7.Service.Common.Cache;
using System.Linq;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common
{
    /// <summary>
    /// 缓存出库数据扩展
    /// </summary>
    public static class CacheOwnerInfoExtensions
    {
        /// <summary>
        /// 缓存出库需要的数据
        /// </summary>
        /// <param name="ownerData">货主缓存数据</param>
        /// <param name="skuOwnerId">商品货主编码</param>
        /// <param name="skuIds">商品编码</param>
        public static void CacheOutboundSkuInfos(this CacheOwnerInfo ownerData, string skuOwnerId, string[] skuIds)
        {
            // The owner lookup gates everything: for a skuOwnerId that GetOwner does not find, no
            // SKU data is added.
            var owner = ownerData.GetOwner(skuOwnerId, false);
            if (owner != null)
            {
                //商品信息
                ownerData.AddSkus(skuOwnerId, skuIds);
                //商品规则
                ownerData.AddSkuRules(skuOwnerId, skuIds);
            }
        }

        /// <summary>
        /// 缓存出库需要的数据
        /// </summary>
        /// <param name="ownerData">货主缓存数据</param>
        /// <param name="skuOwnerId">商品货主编码</param>
        /// <param name="skuIds">商品编码</param>
        public static void CacheOutboundSkuInfoWithReps(this CacheOwnerInfo ownerData, string skuOwnerId, string[] skuIds)
        {
            var owner = ownerData.GetOwner(skuOwnerId, false);
            if (owner != null)
            {
                //商品信息
                ownerData.AddSkus(skuOwnerId, skuIds);
                //商品规则
                ownerData.AddSkuRules(skuOwnerId, skuIds);
                // Same steps as CacheOutboundSkuInfos, plus AddSkuReplenishment for the same SKUs.
                ownerData.AddSkuReplenishment(skuOwnerId, skuIds);
            }
        }

        /// <summary>
        /// 缓存出库需要的数据
        /// </summary>
        /// <param name="ownerData">货主缓存数据</param>
        /// <param name="skuOwnerId">商品货主编码</param>
        public static void CacheOutboundOwnerInfos(this CacheOwnerInfo ownerData, string skuOwnerId)
        {
            var ownerInfo = ownerData.GetOwner(skuOwnerId, false);
            if (ownerInfo != null)
            {
                // All three calls use the owner's VALIDATION_OT_RULE_ID, and their return values
                // are not used here.
                ownerData.GetValidationOtRuleDetails(ownerInfo.VALIDATION_OT_RULE_ID);
                ownerData.GetValidationOtRuleOFilters(ownerInfo.VALIDATION_OT_RULE_ID);
                ownerData.GetValidationOtRuleSkuFilters(ownerInfo.VALIDATION_OT_RULE_ID);
            }
        }

        /// <summary>
        /// 缓存分配配货验收配置（出库验收调用接口）需要的数据
        /// </summary>
        /// <param name="ownerData">货主缓存数据</param>
        /// <param name="skuOwnerId">商品货主编码</param>
        /// <param name="skuIds">商品编码</param>
        public static void CacheDistributeConfirmSetting(this CacheOwnerInfo ownerData, string skuOwnerId, string[] skuIds)
        {
            //商品信息
            ownerData.AddSkus(skuOwnerId, skuIds);
            //商品规则
            ownerData.AddSkuRules(skuOwnerId, skuIds);
            //商品库位规则
            ownerData.AddSkuLocs(skuOwnerId, skuIds);
            //商品
            ownerData.AddSkuUdfs(skuOwnerId, skuIds);
            //商品条码
            ownerData.AddSkuBarcodes(skuOwnerId, skuIds);
            //商品转换
            ownerData.AddSkuAlias(skuOwnerId, skuIds);
        }

        #region 分配系统
        /// <summary>
        /// 缓存拣货系统（规则、拣货策略）需要的数据
        /// </summary>
        /// <param name="ownerData">货主缓存</param>
        /// <param name="allocateRuleData">分配缓存</param>
        /// <param name="skuOwnerId">商品货主编码</param>
        /// <param name="skuIds">商品编码</param>
        public static void CacheAllocateRuleInfo(this CacheOwnerInfo ownerData, CacheRuleInfo allocateRuleData, string skuOwnerId, string[] skuIds)
        {
            // owner may be null when the goods owner is not in the cache; its default rules are
            // then skipped.
            var skuRules = ownerData.GetSkuRules(skuOwnerId, skuIds);
            var owner = ownerData.GetOwner(skuOwnerId, false);
            // Example: SKU rules with IDs R1, R1 and an empty one, plus owner rule R2, give [R1,
            // R1, R2], which Distinct reduces to [R1, R2]. Empty IDs never reach the cache.
            var allocateRuleIds = skuRules.Where(n => !string.IsNullOrEmpty(n.ALLOCATE_RULE_ID)).Select(n => n.ALLOCATE_RULE_ID).ToList();
            if (!string.IsNullOrEmpty(owner?.ALLOCATE_RULE_ID))
            {
                allocateRuleIds.Add(owner.ALLOCATE_RULE_ID);
            }
            allocateRuleIds = allocateRuleIds.Distinct().ToList();
            allocateRuleData.AddAllocateRules(allocateRuleIds.ToArray());
            allocateRuleData.AddAllocateRuleDetails(allocateRuleIds.ToArray());
            allocateRuleData.AddAllocateRuleSkuFilters(allocateRuleIds.ToArray());
            allocateRuleData.AddAllocateRuleOrderFilters(allocateRuleIds.ToArray());
            allocateRuleData.AddAllocateStateies(allocateRuleIds.ToArray());
            // Details are read back for the same IDs just added, and their distinct non-empty
            // ALLOCATE_STRATEGY_ID values go to AddRotationRules. Only the owner's own rotation
            // rule also gets AddRotationRuleDetails.
            var allocateStrategy = allocateRuleData.GetAllocateRuleDetails(allocateRuleIds.ToArray()).Where(n => !string.IsNullOrEmpty(n.ALLOCATE_STRATEGY_ID)).Select(n => n.ALLOCATE_STRATEGY_ID).Distinct();
            if (allocateStrategy != null && allocateStrategy.Any())
            {
                allocateRuleData.AddRotationRules(allocateStrategy.ToArray());
            }
            if (!string.IsNullOrEmpty(owner?.ROTATION_RULE_ID))
            {
                allocateRuleData.AddRotationRules(new string[] { owner.ROTATION_RULE_ID });
                allocateRuleData.AddRotationRuleDetails(new string[] { owner.ROTATION_RULE_ID });
            }
        }

        /// <summary>
        /// 获取发指令分配规则
        /// </summary>
        /// <param name="ownerInfo">货主缓存</param>
        /// <param name="skuOwnerId">商品货主编码</param>
        /// <param name="ownerId">单据所属货主编码</param>
        /// <param name="skuId">商品编码</param>
        /// <param name="assignRuleIds">外部指定分配规则</param>
        /// <returns>分配规则</returns>
        public static string GetSkuAllocateRuleId(this CacheOwnerInfo ownerInfo, string skuOwnerId, string ownerId, string skuId, params string[] assignRuleIds)
        {
            // The first non-empty assigned ID wins outright, even if later ones are set. With no
            // arguments, params yields an empty array and the loop is skipped.
            foreach (var mAssignRuleId in assignRuleIds)
            {
                if (!string.IsNullOrEmpty(mAssignRuleId))
                {
                    // 外部指派
                    return mAssignRuleId;
                }
            }
            //商品规则优先
            var ownerRule = ownerInfo.GetSkuRule(skuOwnerId, skuId)?.ALLOCATE_RULE_ID;
            // Falls back from the SKU's rule under skuOwnerId to the rule of ownerId, the
            // document's owner, which may differ from the SKU owner. Example: no assigned ID, an
            // empty SKU rule and owner rule R2 give R2; when both are missing or empty, the result
            // is null or empty.
            if (string.IsNullOrEmpty(ownerRule))
            {
                ownerRule = ownerInfo.GetOwner(ownerId, false)?.ALLOCATE_RULE_ID;
            }
            return ownerRule;
        }

        /// <summary>
        /// 获取发指令轮波规则
        /// </summary>
        /// <param name="ownerInfo">货主缓存</param>
        /// <param name="skuOwnerId">商品货主编码</param>
        /// <param name="ownerId">单据所属货主编码</param>
        /// <param name="skuId">商品编码</param>
        /// <param name="assignRuleIds">外部指定分配规则</param>
        /// <returns>轮波规则</returns>
        public static string GetSkuRotationRuleId(this CacheOwnerInfo ownerInfo, string skuOwnerId, string ownerId, string skuId, params string[] assignRuleIds)
        {
            // Same precedence as GetSkuAllocateRuleId, applied to ROTATION_RULE_ID.
            foreach (var mAssignRuleId in assignRuleIds)
            {
                if (!string.IsNullOrEmpty(mAssignRuleId))
                {
                    // 外部指派
                    return mAssignRuleId;
                }
            }
            //商品规则优先
            var ownerRule = ownerInfo.GetSkuRule(skuOwnerId, skuId)?.ROTATION_RULE_ID;
            if (string.IsNullOrEmpty(ownerRule))
            {
                ownerRule = ownerInfo.GetOwner(ownerId, false)?.ROTATION_RULE_ID;
            }
            return ownerRule;
        }
        #endregion
    }
}
