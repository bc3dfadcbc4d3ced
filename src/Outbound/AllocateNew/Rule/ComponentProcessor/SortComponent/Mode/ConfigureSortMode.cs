/*
 * Sort mode that asks the strategy factory for a strategy built from the component that Init
 * stored, and returns that strategy's ordering of the stock.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.SortComponent.Strategy;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.DTO;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.SortComponent.Mode
{
    public class ConfigureSortMode : SortModeBase
    {
        ISortStrategyFactory strategyFactory;
        public ConfigureSortMode(ISortStrategyFactory strategyFactory)
        {
            this.strategyFactory = strategyFactory;
        }

        public override List<vinventory> Sort(List<vinventory> invs)
        {
            // Component is null unless Init ran first; a new strategy is built on every Sort call.
            var strategy = strategyFactory.CreateStrategy(this.Component);
            return strategy.Sort(invs);
        }
    }
}
