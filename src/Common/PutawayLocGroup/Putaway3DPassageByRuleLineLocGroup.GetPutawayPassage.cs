/*
 * Extends the 3D passage location group so that, for the 指定库位 putaway type with a rule set, the
 * passage lookup is filtered by the rule's PUTAWAY_RULE_ID and LINE_ID. For any other type, or
 * with no rule, the base passage object is returned untouched.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.RuleManage;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.PutawayLocGroup
{
    public class Putaway3DPassageByRuleLineLocGroup : Putaway3DPassageLocGroup
    {
        public Putaway3DPassageByRuleLineLocGroup(Quantum.Framework.IWmsWorkContext unity) : base(unity) { }
        protected override IPutawayPassage GetPutawayPassage()
        {
            var passage = base.GetPutawayPassage();
            // The null-conditional covers missing options, and Rule is checked before its IDs are
            // read.
            if (ptOptions?.PutawayType == PtType.指定库位.Code() && ptOptions.Rule != null)
            {
                QueryModel querM = new QueryModel()
                {
                    Items = new List<ConditionItem>()
                    {
                        new ConditionItem(){
                            Field="PUTAWAY_RULE_ID",
                            Value=ptOptions.Rule.PUTAWAY_RULE_ID
                        },new ConditionItem(){
                            Field="PUTAWAY_RULE_LINE_ID",
                            Value=ptOptions.Rule.LINE_ID
                        }
                    }
                };
                // The condition is set before the caller asks this object for the last passage, so
                // CalcPassage rotates from the last passage used under this rule line.
                passage.SetCondition(querM);
            }
            return passage;
        }
    }
}
