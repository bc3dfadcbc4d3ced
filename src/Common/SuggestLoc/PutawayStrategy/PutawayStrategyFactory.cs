/*
 * Picks and configures the putaway strategy implementation for one rule and strategy pair.
 */
using Quantum.FrameWorkCore;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.SuggestLoc.AreaArrangeRule;

namespace SCM.WMS7.Service.Common.SuggestLoc.PutawayStrategy
{
    /// <summary>
    /// 上架策略工厂
    /// </summary>
    public class PutawayStrategyFactory
    {
        /// <summary>
        /// The strategy of the putaway strategy's PROCESS_LOGIC_SC (ConfigureRule, CustomizedFunction,
        /// CustomizedProc, as in PutawayService.GetPutawayLocByStrategy), set up with rule, strategy and data.
        /// </summary>
        public static PutawayStrategyBase CreateInstace(Quantum.Framework.IWmsWorkContext unity, SCM.WMS7.Model.Models.putaway_rule_detail rule,
            SCM.WMS7.Model.Models.putaway_strategy strategy, SCM.WMS7.DTO.Other.ReceiptRelatedData relatedData, SCM.WMS7.Service.Common.PutawayLocGroup.PutawayLocGroupProvider locGroupProvider)
        {
            PutawayStrategyBase result;
            // Any PROCESS_LOGIC_SC other than the two customized codes, null included, falls back
            // to the configured-rule strategy.
            switch (strategy.PROCESS_LOGIC_SC)
            {
                case "CustomizedFunction": result = new PutawayCustomizedFunctionStrategy(unity); break;
                case "CustomizedProc": result = new PutawayCustomizedProcStrategy(unity); break;
                default: result = new PutawayConfigureRuleStrategy(unity); break;
            }
            result.Rule = rule;
            result.Strategy = strategy;
            // A null relatedData keeps the cached receipt data resolved by the constructor. The
            // group provider is set even when it is null.
            if (relatedData != null) result.SetRelatedData(relatedData);
            result.SetPutawayLocGroup(locGroupProvider);
            return result;
        }
    }
}
