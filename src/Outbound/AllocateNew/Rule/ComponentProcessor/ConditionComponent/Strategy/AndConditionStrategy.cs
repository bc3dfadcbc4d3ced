/*
 * Combines child conditions with logical AND, stopping at the first one that fails. With no
 * children added it is satisfied.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.ConditionComponent.Strategy
{
    public class AndConditionStrategy : IConditionStrategy
    {
        private List<IConditionStrategy> conditions;

        public AndConditionStrategy()
        {
            conditions = new List<IConditionStrategy>();
        }

        public void AddCondition(IConditionStrategy condition)
        {
            conditions.Add(condition);
        }

        public bool IsSatisfy()
        {
            foreach (var c in conditions)
            {
                if (!c.IsSatisfy())
                {
                    return false;
                }
            }

            return true;
        }
    }
}
