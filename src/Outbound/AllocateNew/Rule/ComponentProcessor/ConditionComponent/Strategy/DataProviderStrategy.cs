/*
 * Decides a condition by matching configured constraint details against a data source. Init must
 * run first: it loads the data source and then appends the details.
 */
using Quantum.Applications.Infrastructure.DataSourceProvide;
using Quantum.Applications.Infrastructure.MatchConstraint;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.ConditionComponent.Strategy
{
    public class DataProviderStrategy : IConditionStrategy
    {
        private IMatchConstraint matchConstraint;

        public DataProviderStrategy(IMatchConstraint matchConstraint)
        {
            this.matchConstraint = matchConstraint;
        }

        public void Init(IDataSourceProvide dataProvide, List<constraints_detail> details)
        {
            matchConstraint.Init(dataProvide);
            matchConstraint.AppendConstraintDetails(details);
        }

        public bool IsSatisfy()
        {
            return matchConstraint.IsMatch(null);
        }
    }
}
