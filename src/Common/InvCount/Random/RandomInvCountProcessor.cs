/*
 * Narrows a list of count lines to a random sample when the registered rule is of the
 * system-random type, and otherwise passes the list through unchanged. Init registers the rule id
 * with the cached rule data, and every later read of Rule goes back to that cache, so Init must
 * come before Filter. Filter splits the lines with the dimension built for the rule. Within each
 * split it keeps the lines of a random subset of the dimension's item groups, sized from the
 * rule's count or percentage.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.Utils;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.InvCount.Random.RandomDimension;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.InvCount.Random
{
    public partial class RandomInvCountProcessor
    {
        private IWmsWorkContext unity;
        private ICacheInvRandomCountRuleRelatedData ruleRelatedData;
        private IRandomDimension dimension;

        public RandomInvCountProcessor(IWmsWorkContext unity, ICacheInvRandomCountRuleRelatedData ruleRelatedData)
        {
            this.unity = unity;
            this.ruleRelatedData = ruleRelatedData;
        }

        /// <summary>
        /// The grouping of the registered rule's dimension (made for the rule on each use, so a
        /// rule registered later is followed).
        /// </summary>
        private IRandomDimension Dimension => dimension = new RandomDimension.RandomDimensionFactory(unity).Create(Rule);

        /// <summary>
        /// Read from the cache on each access, and null when no rule has been registered, which
        /// makes IsSystemRandom false.
        /// </summary>
        private inv_random_count_rule Rule => ruleRelatedData.Get();
        private bool IsSystemRandom => Rule?.INV_RANDOM_COUNT_TYPE == RandomCountType.SYSTEM.OrdinalCode();

        public void Init(string ruleId)
        {
            ruleRelatedData.Register(ruleId);
        }

        public List<inv_count_detail> Filter(List<inv_count_detail> details)
        {
            // This covers a missing rule as well as non-system types: the same list comes back,
            // unsampled.
            if (!IsSystemRandom)
            {
                return details;
            }

            // Stops before any grouping when the ratio is missing or not above zero, so
            // GetRandomCount can read the ratio's Value.
            CheckRandomDigitMoreZero();

            return Dimension.Group(details)
                .SelectMany(x => CalcRandomDetails(x))
                .ToList();
        }

        private List<inv_count_detail> CalcRandomDetails(List<inv_count_detail> details)
        {
            // The dimension's item groups are the units that get sampled, so each group's lines
            // are kept or dropped together.
            var dimGroups = Dimension.GroupItems(details);
            var randomCount = GetRandomCount(dimGroups.Count);

            // When the rounded-up count reaches the number of groups, as 100 percent always does,
            // every line is kept and nothing is drawn.
            if (randomCount >= dimGroups.Count)
            {
                return details;
            }

            // Indices are drawn from 0 to Count-1, and the lines of each drawn group are joined in
            // draw order.
            return MathEx.GetRandomNums(0, dimGroups.Count - 1, randomCount)
                .SelectMany(x => dimGroups[x]).ToList();
        }

        private int GetRandomCount(int itemCount)
        {
            var randomValue = Rule.INV_RANDOM_COUNT_RATIO.Value;
            // For percentage rules the ratio scales the group count: 30 percent of 7 groups gives
            // 2.1, which is rounded up to 3 below. Otherwise the ratio is itself the count, so 2.5
            // becomes 3.
            if (Rule.INV_RANDOM_COUNT_DIGIT_TYPE == RandomDigitType.PERCENT.OrdinalCode())
            {
                randomValue = itemCount * (randomValue / 100m);
            }

            return Math.Ceiling(randomValue).ToIntNum();
        }

        private void CheckRandomDigitMoreZero()
        {
            // A null ratio counts as zero here, so both a missing and a non-positive ratio raise
            // the BusinessException, which carries the rule id.
            if (Rule.INV_RANDOM_COUNT_RATIO.GetValueOrDefault() <= decimal.Zero)
            {
                throw new BusinessException(C.R("随机盘点规则【" + Rule.INV_RANDOM_COUNT_RULE_ID + "】【随机数/比例】必须大于0"));
            }
        }
    }
}
