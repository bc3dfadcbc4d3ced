/*
 * Copies billing price methods from the source warehouse to the target warehouse. Any method whose
 * PRICE_METHOD_ID is already returned from the target is left out before the rest are written with
 * UpdateToWhData.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.WHSetting;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.WHCopy
{
    public class BillingPriceMethodWHCopy : WHCopy
    {
        public BillingPriceMethodWHCopy(WHSetting.WHSetting setting) : base(setting)
        {
        }
        public override void Copy()
        {
            var data = this.GetFromWhData<billing_price_method>();
            // With nothing in the source, the target is not queried and nothing is written.
            if (data.Count == 0)
                return;
            var filter = this.GetToWhData<billing_price_method>(data.Select(n => n.PRICE_METHOD_ID).ToArray(), this.GetPrpertyInfo<billing_price_method>(nameof(billing_price_method.PRICE_METHOD_ID)));
            data = this.Filter(data, filter);
            this.UpdateToWhData(data);
        }

        private List<billing_price_method> Filter(List<billing_price_method> data, List<billing_price_method> filter)
        {
            if (filter != null && filter.Count > 0)
            {
                // For example, source ids P1 and P2 with P1 found in the target leave only P2 to
                // write.
                data.RemoveAll(n => filter.Any(m => m.PRICE_METHOD_ID == n.PRICE_METHOD_ID));
            }
            return data;
        }
    }
}
