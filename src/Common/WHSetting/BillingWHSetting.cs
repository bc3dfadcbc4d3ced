/*
 * Defines the billing setup copy between two warehouses as the ordered list of copies the base
 * WHSetting runs.
 */
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.Common.WHCopy;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.WHSetting
{
    public class BillingWHSetting: WHSetting
    {
        public BillingWHSetting(WHConfigQueryDTO fromwh, WHConfigQueryDTO towh) : base(fromwh, towh)
        {
        }

        protected override IList<Service.Common.WHCopy.WHCopy> GenerateWHCopys()
        {
            // The base Copy runs these in list order and commits once at the end. This list is
            // built from the base constructor before the source and target contexts are resolved.
            return new List<WHCopy.WHCopy>() {
                new SysCodeWHCopy(this,"ChargeType"),
                new BillingPriceMethodWHCopy(this),
                new BillingServiceWHCopy(this),
                new PaymentModeWHCopy(this),
                new BillingContractWHCopy(this),
                new BillingRateWHCopy(this),
                new BillingRentWHCopy(this)
            };
        }
    }
}
