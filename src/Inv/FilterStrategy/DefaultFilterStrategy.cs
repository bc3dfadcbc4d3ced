/*
 * A chain step that matches inventory against a constraint after summarizing it. Init must run
 * before filtering: it stores the constraint id and the extra constraint details, sets the summary
 * dimensions and gives the matcher its constraint-details source. ProcessFilter summarizes the
 * rows, filters the summarized rows against the constraint, then maps the surviving rows back to
 * the original ones.
 */
using System.Collections.Generic;
using Quantum.Applications.Infrastructure.DataSourceProvide;
using Quantum.Applications.Infrastructure.MatchConstraint;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Inv.SummaryInv;

namespace SCM.WMS7.Service.Inv.FilterStrategy
{
    public class DefaultFilterStrategy : FilterStrategyChain
    {
        private string constraintId;
        private List<constraints_detail> appendConstraints;
        private VInventoryDataSourceProvide dataSourceProvide;
        private ISummaryInvProcessor summaryInvProcessor;
        private IMatchConstraint matchConstraint;

        public DefaultFilterStrategy(VInventoryDataSourceProvide dataSourceProvide, IMatchConstraint matchConstraint,
            ISummaryInvProcessor summaryInvProcessor)
        {
            this.dataSourceProvide = dataSourceProvide;
            this.matchConstraint = matchConstraint;
            this.summaryInvProcessor = summaryInvProcessor;
        }

        public void Init(string constraintId, List<constraints_detail> appendConstraints = null,
            List<string> summaryDimension = null, IDataSourceProvide constraintDetailsDataProvide = null)
        {
            this.constraintId = constraintId;
            this.appendConstraints = appendConstraints;
            summaryInvProcessor.Init(summaryDimension);
            matchConstraint.SetConstraintDetailsDataProvide(constraintDetailsDataProvide);
        }

        protected override List<vinventory> ProcessFilter(List<vinventory> invs)
        {
            invs = summaryInvProcessor.Summary(invs, false);
            invs = matchConstraint.Filters(dataSourceProvide, constraintId, invs, appendConstraints);
            // Mapping back is needed so that later steps and callers receive the original
            // inventory rows rather than summary rows.
            invs = summaryInvProcessor.OrignalMapping(invs);
            return invs;
        }
    }
}
