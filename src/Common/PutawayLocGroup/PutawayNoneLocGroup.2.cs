/*
 * Location group that does not split by passage and yields a single provider. That provider
 * carries an IN condition on the rule passages when they exist and an empty condition when they
 * don't. An empty rule list yields no provider, so nothing is searched.
 */
using System.Linq;

namespace SCM.WMS7.Service.Common.PutawayLocGroup
{
    public class PutawayNoneLocGroup : PutawayLocGroupBase
    {
        public PutawayNoneLocGroup(Quantum.Framework.IWmsWorkContext unity) : base(unity)
        {
        }

        public override void Init()
        {
            // Clearing the cache makes RulePassages recompute from the current options on next
            // use.
            this.rulePassages = null;
        }

        protected override PutawayLocGroupProvider[] GetGroupRuleProviders()
        {
            if (RulePassages != null)
            {
                if (!RulePassages.Any())
                {
                    return new PutawayLocGroupProvider[0];
                }
                return new PutawayLocGroupProvider[]
                {
                   new PutawayLocGroupProvider()
                   {
                       // E.g. rule passages 2 and 5 give " AND LOCATION.PASSAGE IN(2,5) ".
                       RuleCondition=$"{" AND LOCATION.PASSAGE IN("}{string.Join(",",RulePassages)}) ",
                       GroupIdentify=""
                   }
                };
            }
            return new PutawayLocGroupProvider[]
            {
                   new PutawayLocGroupProvider()
                   {
                       GroupIdentify="",
                       RuleCondition=""
                   }
            };
        }

     
    }
}
