/*
 * Counts the distinct SKUs held across all locations of a location group, for the comparison made
 * in SkuCountConstraint.
 */
using System.Linq;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Common.DataConstraint
{
    public class LocGroupInvSkuCountConstraint : SkuCountConstraint
    {
        ILocInvRelatedData relatedData;
        ILocGroupRelatedData locationGroupData;
        public LocGroupInvSkuCountConstraint(ILocInvRelatedData relatedData,
            ILocGroupRelatedData locationGroupData)
        {
            this.relatedData = relatedData;
            this.locationGroupData = locationGroupData;
        }

        protected override int GetCount(string locGroupId)
        {
            locationGroupData.Register(locGroupId);
            // Each location is registered in turn before its SKU ids are read; Distinct makes a
            // SKU stored in two locations of the group count once.
            return locationGroupData.GetLocIds().SelectMany(locId =>
            {
                relatedData.Register(locId);
                return relatedData.GetSkuIds();
            }).Distinct().Count();
        }
    }
}
