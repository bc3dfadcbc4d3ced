/*
 * Copies payment modes from the source warehouse to the target, inserting only those whose
 * PAYMENT_MODE_ID is not found there. Copy stops when the source is empty, fetches matching target
 * rows by ID, removes them from the source list and inserts the rest.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.WHCopy
{
    public class PaymentModeWHCopy : WHCopy
    {
        public PaymentModeWHCopy(WHSetting.WHSetting setting)
            : base(setting)
        {

        }

        public override void Copy()
        {
            var datas = this.GetFromWhData<payment_mode>();
            if (datas.Count == 0)
            {
                return;
            }

            var toDatas = this.GetToWhData<payment_mode>(datas.Select(n => n.PAYMENT_MODE_ID).ToArray(), this.GetPrpertyInfo<payment_mode>("PAYMENT_MODE_ID"));//目标数据
            datas = Filter(datas, toDatas);

            this.UpdateToWhData<payment_mode>(datas);
        }

        private List<payment_mode> Filter(List<payment_mode> data, List<payment_mode> filter)
        {
            if (filter != null && filter.Count > 0)
            {
                // Existing target rows are never updated; source rows with matching IDs are only
                // skipped.
                data.RemoveAll(n => filter.Any(m => m.PAYMENT_MODE_ID == n.PAYMENT_MODE_ID));
            }
            return data;
        }
    }
}
