/*
 * Builds the distribution strategy named in the rule. DISTRIBUTE_STRATEGY is read as a number of
 * the DistributeStrategy enum, with ByCustomerRate when it is empty. A class named
 * DistributeStrategy plus the enum name is then looked up in this namespace, ignoring case, and
 * created with the rule service.
 */
using SCM.WMS7.DTO.Query;
using System;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service.Common.DistributeStrategy
{
    public class DistributeStrategyFactory
    {
        public static DistributeStrategyAbstract CreateInstance(DistributeRuleService ruleService)
        {
            var strategy = DTO.Enum.DistributeStrategy.ByCustomerRate;
            if (!string.IsNullOrEmpty(ruleService.Rule.DISTRIBUTE_STRATEGY))
            {
                // Text that is not a number makes Convert throw. A number with no enum name turns
                // into digits in the type name, so the lookup fails and a BusinessException is
                // thrown.
                strategy = (DTO.Enum.DistributeStrategy)Convert.ToInt32(ruleService.Rule.DISTRIBUTE_STRATEGY);
            }
            var current = typeof(DistributeStrategyFactory);
            var type = current.Assembly.GetType($"{current.Namespace}.DistributeStrategy{strategy.ToString()}", false, true);
            if (type == null)
            {
                throw new BusinessException(C.R("DistributeOnlyStrategy_000002"));
            }
            // The class found must have a constructor that takes DistributeRuleService. If it does
            // not derive from DistributeStrategyAbstract, the as cast gives null.
            return Activator.CreateInstance(type, ruleService) as DistributeStrategyAbstract;
        }
    }
}
