/*
 * Puts all candidate locations in a single group, limited only by the rule passages when there are
 * any.
 */
namespace SCM.WMS7.Service.Common.PutawayLocGroup
{
    using System.Linq;
    using Quantum.Framework;
    using Quantum.Framework.Infrastructure;
    using Quantum.FrameWorkCore.EFEx.DynamicSearch;

    /// <summary>
    /// 基于上架规则的不分组策略
    /// </summary>
    public class PutawayNoneLocGroup : PutawayLocGroupBase
    {
        public PutawayNoneLocGroup(IWmsWorkContext unity)
            : base(unity)
        {

        }

        public override void Init()
        {
            rulePassages = null;
        }

        /// <summary>
        /// Three cases: null rule passages give one group with no condition; an empty list gives no
        /// groups, so nothing is offered; otherwise one group with an IN filter, e.g. " AND
        /// LOCATION.PASSAGE IN(1,3) ".
        /// </summary>
        protected override PutawayLocGroupProvider[] GetGroupRuleProviders()
        {
            if (RulePassages != null)
            {
                if (!RulePassages.Any())
                {
                    return new PutawayLocGroupProvider[]{};
                }
                return new[]
                {
                    new PutawayLocGroupProvider()
                    {
                        RuleCondition = $" AND LOCATION.PASSAGE IN({string.Join(",", RulePassages)}) ",
                        GroupIdentify = ""
                    }
                };
            }
            return new[]
            {
                new PutawayLocGroupProvider()
                {
                    GroupIdentify = "",
                    RuleCondition = ""
                }
            };
        }

    }
}
