/*
 * Filters rows by building a strategy from the component on every Filter call and returning what
 * that strategy keeps. Init must set the component first.
 */
using Quantum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.FilterComponent.Strategy;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.FilterComponent.Mode
{
    public class ConfigureFilterMode : FilterModeBase
    {
        private IFilterStrategyFactory strategyFactory;

        public ConfigureFilterMode(IFilterStrategyFactory strategyFactory)
        {
            this.strategyFactory = strategyFactory;
        }

        public override List<vinventory> Filter(List<vinventory> invs)
        {
            return strategyFactory.CreateStrategy(Component).Filter(invs);
        }
    }
}
