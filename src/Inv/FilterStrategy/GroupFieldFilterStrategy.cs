/*
 * Filters inventory group by group. A subclass splits the rows into keyed groups, and a whole
 * group is kept when its key is non-empty and any constraint given to Init accepts it. Init must
 * run before filtering.
 */
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.DataConstraint;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.DTO;

namespace SCM.WMS7.Service.Inv.FilterStrategy
{
    public abstract class GroupFieldFilterStrategy : FilterStrategyChain
    {
        private List<IDataConstraint> dataConstraints;

        public void Init(List<IDataConstraint> dataConstraints)
        {
            this.dataConstraints = dataConstraints;
        }

        protected override List<vinventory> ProcessFilter(List<vinventory> invs)
        {
            var groups = Group(invs);
            var res = new List<vinventory>();
            foreach (var group in groups)
            {
                foreach (var o in dataConstraints)
                {
                    if (!string.IsNullOrEmpty(group.GroupKey) && o.IsAvailable(group.GroupKey))
                    {
                        res.AddRange(group.Items);
                        break;
                    }
                }
            }

            // Each group is added at most once and the groups split the input, so equal counts
            // mean every group passed; the original list is then returned in its original order.
            if (res.Count == invs.Count)
            {
                return invs;
            }

            return res;
        }

        protected abstract List<GroupInv> Group(List<vinventory> invs);
    }
}
