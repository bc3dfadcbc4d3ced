/*
 * Decides a condition branch from the component's configuration, returning "Y" when the built
 * strategy is satisfied and "N" otherwise.
 */
using Quantum;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.ConditionComponent.Strategy;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.ConditionComponent.Mode
{
    public class ConfigureConditionMode : ConditionModeBase
    {
        private IConditionStrategyFactory strategyFactory;

        public ConfigureConditionMode(IConditionStrategyFactory strategyFactory)
        {
            this.strategyFactory = strategyFactory;
        }

        public override string Decide()
        {
            var strategy = strategyFactory.CreateStrategy(Component);
            // Read after CreateStrategy, so it holds the factory's value once this component's
            // strategy is built.
            IsCanGoNextIfNoMatchResult = strategyFactory.IsAllocateQtyConditionOnly;
            if (!strategy.IsSatisfy())
            {
                return "N";
            }

            return "Y";
        }
    }
}
