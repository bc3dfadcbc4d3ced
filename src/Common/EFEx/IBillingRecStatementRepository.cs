/*
 * Repository interface for billing_rec_statement rows, adding nothing to IRepository.
 */
namespace SCM.WMS7.Service.Common.EFEx
{
    public interface IBillingRecStatementRepository : global::SCM.WMS7.Service.Common.Repository.IRepository<billing_rec_statement>
    {
    }
}
