/*
 * Repository interface for payment_mode rows, adding nothing to IRepository.
 */
namespace SCM.WMS7.Service.Common.Repository
{
    public interface IPaymentModeRepository : IRepository<payment_mode>
    {
    }
}
