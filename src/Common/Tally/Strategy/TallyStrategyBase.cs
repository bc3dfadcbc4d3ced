/*
 * Base for tally strategies that compute a group id. Init records the owner and SKU a calculation
 * is for, RuleDetails fetches the tally rule details from the cached rule data on every read, and
 * each subclass implements CalcGroupId on top of these.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Tally.Strategy
{
    public abstract class TallyStrategyBase : ITallyStrategy
    {
        protected CrudRepositoryBase repo;
        protected ICacheTallyRuleRelatedData ruleRelatedData;
        protected string ownerId;
        protected string skuId;

        protected List<tally_rule_detail> RuleDetails
        {
            get
            {
                return ruleRelatedData.GetDetails();
            }
        }

        public void Init(string ownerId, string skuId)
        {
            this.ownerId = ownerId;
            this.skuId = skuId;
        }

        /// <summary>
        /// 计算计组
        /// </summary>
        /// <returns></returns>
        public abstract int? CalcGroupId();
    }
}
