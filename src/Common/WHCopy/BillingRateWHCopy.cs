/*
 * Copies billing rates, with their detail and filter rows, from the source warehouse to the target
 * warehouse, inserting only rates whose RATE_ID the target lacks. Copy returns early when the
 * source has no rates, reads all detail and filter rows, fetches the target rates by the source
 * IDs, strips the matching rates and their child rows, and inserts what remains through the base
 * class.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.WHCopy
{
    public class BillingRateWHCopy : WHCopy
    {
        public BillingRateWHCopy(WHSetting.WHSetting setting)
            : base(setting)
        {

        }

        public override void Copy()
        {
            var rates = this.GetFromWhData<billing_rate>();
            if (rates.Count == 0)
            {
                return;
            }

            var details = this.GetFromWhData<billing_rate_detail>();
            var filters = this.GetFromWhData<billing_rate_filter>();

            var toRates = this.GetToWhData<billing_rate>(rates.Select(n => n.RATE_ID).ToArray(), this.GetPrpertyInfo<billing_rate>("RATE_ID"));//目标数据
            // Filter prunes details and filters in place, so child rows of rates already in the
            // target are dropped before the inserts below, parents first.
            rates = Filter(rates, details, filters, toRates);
            this.UpdateToWhData<billing_rate>(rates);
            this.UpdateToWhData<billing_rate_detail>(details);
            this.UpdateToWhData<billing_rate_filter>(filters);
        }

        private List<billing_rate> Filter(List<billing_rate> data, List<billing_rate_detail> details, List<billing_rate_filter> filters, List<billing_rate> filter)
        {
            if (filter != null && filter.Count > 0)
            {
                data.RemoveAll(n => filter.Any(m => m.RATE_ID == n.RATE_ID));
                details.RemoveAll(n => filter.Any(m => m.RATE_ID == n.RATE_ID));
                filters.RemoveAll(n => filter.Any(m => m.RATE_ID == n.RATE_ID));
            }
            return data;
        }
    }
}
