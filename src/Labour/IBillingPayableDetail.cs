/*
 * Interface that declares no members, so any class satisfies it.
 */
namespace SCM.WMS7.Service.Labour
{
    public interface IBillingPayableDetail
    {
    }
}
