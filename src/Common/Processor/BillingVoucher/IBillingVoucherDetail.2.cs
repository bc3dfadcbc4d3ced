/*
 * Init takes an id with a line id, or a detail object; the members then expose the order, detail,
 * contract rate and rate detail.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.BillingVoucher
{
    public interface IBillingVoucherDetail<TOrder, TDetail>
    {
        void Init(string id, decimal lineId);
        void Init(TDetail detail);

        TOrder Order { get; }

        TDetail Detail { get; }

        v_contract_rate_charge VContractRate { get; }

        billing_rate_detail RateDetail { get; }
    }
}
