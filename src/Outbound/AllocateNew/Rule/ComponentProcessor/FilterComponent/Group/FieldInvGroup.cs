/*
 * Groups inventory rows by the values of the group fields configured on a rotation rule. Init must
 * supply the rule id before Group runs. Each group's key is made from the row's field values
 * turned to strings, taken in the configured field order. Groups appear in the order of their
 * first row.
 */
using Quantum.Applications.Infrastructure.DataSourceProvide;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.DTO;
using System.Collections.Generic;
using System.Linq;


namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.FilterComponent.Group
{
    public class FieldInvGroup : InvGroupBase
    {
        private CacheRuleInfo ruleInfo;
        private VInventoryDataSourceProvide dataSourceProvide;

        private string rotationRuleId;

        public FieldInvGroup(CacheRuleInfo ruleInfo, VInventoryDataSourceProvide dataSourceProvide)
        {
            this.ruleInfo = ruleInfo;
            this.dataSourceProvide = dataSourceProvide;
        }

        public void Init(string rotationRuleId)
        {
            this.rotationRuleId = rotationRuleId;
        }

        protected override List<GroupInv> ToGroup(List<vinventory> invs)
        {
            var groupFields = ruleInfo.GetRatationRuleGroupDetails(rotationRuleId);
            return invs.GroupBy(n =>
            {
                // The data source provider is shared, so it is re-pointed at each row before its
                // values are read.
                dataSourceProvide.InitByModel(n);
                return groupFields
                    .Select(a => dataSourceProvide.GetValue(a.TABLE_NAME, a.GROUP_FIELD).ToStringVal()).ToArray()
                    .GenerateUniqueKey();
            }).Select(n => new GroupInv
            {
                GroupKey = n.Key,
                Items = n.ToList()
            }).ToList();
        }
    }
}
