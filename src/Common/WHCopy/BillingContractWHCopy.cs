/*
 * Copies billing contracts and their status rows from the source warehouse to the target
 * warehouse. The source contracts' CONTRACT_ID values are matched against the target rows that
 * GetToWhData returns for them. Matching contracts, and every source status row with one of those
 * ids, are dropped before both lists go to UpdateToWhData.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.WHSetting;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.WHCopy
{
    public class BillingContractWHCopy : WHCopy
    {
        public BillingContractWHCopy(WHSetting.WHSetting setting) : base(setting)
        {
        }
        public override void Copy()
        {
            var data = this.GetFromWhData<billing_contract>();
            // An empty source returns before the status rows are read, so no status rows are
            // copied either.
            if (data.Count == 0)
                return;
            var status = this.GetFromWhData<billing_contract_status>();
            var filter = this.GetToWhData<billing_contract>(data.Select(n => n.CONTRACT_ID).ToArray(), this.GetPrpertyInfo<billing_contract>(nameof(billing_contract.CONTRACT_ID)));
            data = this.Filter(data, status, filter);
            this.UpdateToWhData(data);
            this.UpdateToWhData(status);
        }
        private List<billing_contract> Filter(List<billing_contract> data, List<billing_contract_status> status, List<billing_contract> filter)
        {
            if (filter != null && filter.Count > 0)
            {
                // For example, source contracts A and B with B returned from the target leave only
                // A to write.
                data.RemoveAll(n => filter.Any(m => m.CONTRACT_ID == n.CONTRACT_ID));
                // Status rows of a contract kept out of the copy are removed as well, so they are
                // not written to the target on their own.
                status.RemoveAll(n => filter.Any(m => m.CONTRACT_ID == n.CONTRACT_ID));
            }
            return data;
        }
    }
}
