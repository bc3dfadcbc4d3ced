/*
 * A one-member enum; BillingContrat is 0 and the default.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum LogCategory
    {
        BillingContrat,
    }
}
