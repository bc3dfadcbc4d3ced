/*
 * Copies rent definitions and their detail rows from the source warehouse to the target, inserting
 * only those whose RENT_ID the target lacks. Copy returns early when the source has no rents;
 * otherwise it fetches target rents by the source IDs, removes matching rents and their details,
 * and inserts the rest, parents before details.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.WHCopy
{
    public class BillingRentWHCopy : WHCopy
    {
        public BillingRentWHCopy(WHSetting.WHSetting setting)
            : base(setting)
        {

        }

        public override void Copy()
        {
            var rates = this.GetFromWhData<billing_rent>();
            if (rates.Count == 0)
            {
                return;
            }

            var details = this.GetFromWhData<billing_rent_detail>();
            var toRates = this.GetToWhData<billing_rent>(rates.Select(n => n.RENT_ID).ToArray(), this.GetPrpertyInfo<billing_rent>("RENT_ID"));//目标数据
            // Details are pruned in place by Filter, not through its return value.
            rates = Filter(rates, details, toRates);

            this.UpdateToWhData<billing_rent>(rates);
            this.UpdateToWhData<billing_rent_detail>(details);
        }

        private List<billing_rent> Filter(List<billing_rent> data, List<billing_rent_detail> details, List<billing_rent> filter)
        {
            if (filter != null && filter.Count > 0)
            {
                data.RemoveAll(n => filter.Any(m => m.RENT_ID == n.RENT_ID));
                details.RemoveAll(n => filter.Any(m => m.RENT_ID == n.RENT_ID));
            }
            return data;
        }
    }
}
