/*
 * Repository interface for billing_pay_statement rows, adding nothing to IRepository.
 */
namespace SCM.WMS7.Service.Common.EFEx
{
    public interface IBillingPayStatementRepository : global::SCM.WMS7.Service.Common.Repository.IRepository<billing_pay_statement>
    {
    }
}
