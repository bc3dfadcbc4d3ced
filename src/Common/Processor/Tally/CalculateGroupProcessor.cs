/*
 * Works out a pallet group number for each owner and SKU under one tally rule, and caches each
 * answer so a pair is computed only once. Init registers the rule ID with the rule cache and
 * starts a fresh per-SKU map. CalcGroupId resolves the strategy that the rule names; when the
 * strategy gives no group, it falls back to the next free number. Init must run before
 * CalcGroupId, because the map is null until then.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Tally.Strategy;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.Tally
{
    /// <summary>
    /// 计算生成托盘组处理器
    /// </summary>
    public class CalculateGroupProcessor
    {
        /// <summary>
        /// Each read calls the rule cache's Get again; the rule itself is not stored in this
        /// object.
        /// </summary>
        private tally_rule Rule { get { return ruleRelatedData.Get(); } }

        private List<tally_rule_detail> RuleDetails { get { return ruleRelatedData.GetDetails(); } }

        private IWmsWorkContext unity;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public CalculateGroupProcessor(IWmsWorkContext unity)
        {
            this.unity = unity;
        }
        private Cache.ICacheTallyRuleRelatedData ruleRelatedData;

        private Dictionary<string, int> skuGroupIds;

        /// <summary>
        /// 初始化
        /// </summary>
        public void Init(string ruleId)
        {
            ruleRelatedData.Register(ruleId);

            // A new map on each Init drops any numbers cached under an earlier rule.
            skuGroupIds = new Dictionary<string, int>();
        }

        /// <summary>
        /// 为sku计算生成一个托盘组
        /// </summary>
        public int CalcGroupId(string ownerId, string skuId)
        {
            var cacheKey = CommonMethod.GenerateUniqueKey(ownerId, skuId);

            // A cached pair returns before Validate, so the rule is checked only the first time a
            // pair is seen.
            if (skuGroupIds.ContainsKey(cacheKey))
            {
                return skuGroupIds[cacheKey];
            }

            Validate();

            // The rule's TALLY_RULE_COMPUTING_STRATEGY is the key used to resolve the strategy,
            // which is then initialised for this owner and SKU.
            var strategy = unity.Resolve<ITallyStrategy>(Rule.TALLY_RULE_COMPUTING_STRATEGY);
            strategy.Init(ownerId, skuId);

            // A null from the strategy means a new group, one past the largest GROUP_NUMBER in the
            // rule details; for example, details numbered 1, 2 and 5 give 6.
            var groupId = strategy.CalcGroupId() ?? RuleDetails.Max(x => x.GROUP_NUMBER) + 1;

            skuGroupIds.Add(cacheKey, groupId);

            return groupId;
        }

        #region 验证
        private void Validate()
        {
            // The existence check comes first because CheckIsSetStrategy reads a property of Rule.
            CheckRuleExist();

            CheckRuleDetailExist();

            CheckIsSetStrategy();
        }

        private void CheckRuleExist()
        {
            if (Rule == null)
            {
                throw new BusinessException(C.R("理货规则不存在或已被删除"));
            }
        }

        private void CheckRuleDetailExist()
        {
            if (RuleDetails == null)
            {
                throw new BusinessException(C.R("理货规则明细不存在或已被删除"));
            }
        }

        private void CheckIsSetStrategy()
        {
            if (string.IsNullOrEmpty(Rule.TALLY_RULE_COMPUTING_STRATEGY))
            {
                throw new BusinessException(C.R("理货策略不能为空"));
            }
        }

        #endregion
    }
}
