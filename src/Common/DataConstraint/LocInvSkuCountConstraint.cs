/*
 * Gives the base comparison the number of SKU ids the inventory cache returns for one location,
 * after registering that location.
 */
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Common.DataConstraint
{
    public class LocInvSkuCountConstraint : SkuCountConstraint
    {
        ILocInvRelatedData relatedData;
        public LocInvSkuCountConstraint(ILocInvRelatedData relatedData)
        {
            this.relatedData = relatedData;
        }
        protected override int GetCount(string locId)
        {
            relatedData.Register(locId);
            return relatedData.GetSkuIds().Count;
        }
    }
}
