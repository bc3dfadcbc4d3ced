/*
 * Copies billing services from the source warehouse to the target, skipping any whose
 * BILLING_SERVICE_ID already exists there. Copy loads all source rows, looks up target rows by
 * those IDs in batches, removes the matches and inserts the remainder.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.WHCopy
{
    public class BillingServiceWHCopy : WHCopy
    {
        public BillingServiceWHCopy(WHSetting.WHSetting setting)
            : base(setting)
        {

        }

        public override void Copy()
        {
            var datas = this.GetFromWhData<billing_service>();
            if (datas.Count == 0)
            {
                return;
            }

            var toDatas = this.GetToWhData<billing_service>(datas.Select(n => n.BILLING_SERVICE_ID).ToArray(), this.GetPrpertyInfo<billing_service>("BILLING_SERVICE_ID"));//目标数据
            datas = Filter(datas,  toDatas);

            this.UpdateToWhData<billing_service>(datas);
        }

        private List<billing_service> Filter(List<billing_service> data, List<billing_service> filter)
        {
            if (filter != null && filter.Count > 0)
            {
                // A source row with ID "A" is dropped when any target row has ID "A"; existing
                // target rows are left unchanged.
                data.RemoveAll(n => filter.Any(m => m.BILLING_SERVICE_ID == n.BILLING_SERVICE_ID));
            }
            return data;
        }
    }
}
