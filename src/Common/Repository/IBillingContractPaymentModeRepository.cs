/*
 * Repository interface for billing_contract_payment_mode rows, adding nothing to IRepository.
 */
namespace SCM.WMS7.Service.Common.Repository
{
    public interface IBillingContractPaymentModeRepository : IRepository<billing_contract_payment_mode>
    {
    }
}
