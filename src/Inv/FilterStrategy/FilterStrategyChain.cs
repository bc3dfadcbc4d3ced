/*
 * Runs inventory filters as a chain: Filter applies this step's ProcessFilter, then passes the
 * result to the next step set by SetNext, if there is one. Each step therefore sees the previous
 * step's output.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Inv.FilterStrategy
{
    public abstract class FilterStrategyChain : IFilterStrategy
    {
        private IFilterStrategy nextStrategy;

        public void SetNext(IFilterStrategy nextStrategy)
        {
            this.nextStrategy = nextStrategy;
        }

        public List<vinventory> Filter(List<vinventory> invs)
        {
            invs = ProcessFilter(invs);
            if (nextStrategy != null)
            {
                invs = nextStrategy.Filter(invs);
            }

            return invs;
        }

        protected abstract List<vinventory> ProcessFilter(List<vinventory> invs);
    }
}
