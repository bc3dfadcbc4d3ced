/*
 * Builds on the 3D passage grouping but narrows the last-passage lookup to the current putaway
 * rule line. It only does this when the putaway type equals PtType.None's code and a rule is
 * present. The reader's condition then filters on the rule id and the rule line id, and
 * CalcPassage uses that reader to choose where the round-robin starts.
 */
namespace SCM.WMS7.Service.Common.PutawayLocGroup
{
    using System.Collections.Generic;
    using Quantum.Framework;
    using Quantum.FrameWorkCore.EFEx;
    using Quantum.FrameWorkCore.EFEx.DynamicSearch;
    using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
    using SCM.WMS7.DTO.Enum;
    using StringExtension;

    /// <summary>
    /// 上架规则的行级分组 
    /// </summary>
    public class Putaway3DPassageByRuleLineLocGroup : Putaway3DPassageLocGroup
    {
        public Putaway3DPassageByRuleLineLocGroup(IWmsWorkContext unity)
            : base(unity)
        {

        }

        protected override IPutawayPassage GetPutawayPassage()
        {
            // Takes the reader the base chose from the putaway type. Only PutawayPassageReceipt
            // applies the condition set below; the Move and None readers ignore it.
            var putawayPassage = base.GetPutawayPassage();
            if (ptOptions?.PutawayType == PtType.None.Code())
            {
                if (ptOptions?.Rule != null)
                {
                    // Dynamic query matching the rule-line's fields by name, so the last passage
                    // is taken from that rule line's own tasks.
                    var cond = new QueryModel()
                    {
                        Items = new List<ConditionItem>()
                        {
                            new ConditionItem()
                            {
                                Field = "PUTAWAY_RULE_ID",
                                Value = ptOptions.Rule.PUTAWAY_RULE_ID
                            },
                            new ConditionItem()
                            {
                                Field = "PUTAWAY_RULE_LINE_ID",
                                Value = ptOptions.Rule.LINE_ID
                            }
                        }
                    };
                    putawayPassage.SetCondition(cond);
                }
            }
            return putawayPassage;
        }

    }
}
