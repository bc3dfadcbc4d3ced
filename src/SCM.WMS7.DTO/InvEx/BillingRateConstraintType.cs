/*
 * Two constraint kinds; an unset field of this type holds BillingRate, the value 0.
 */
namespace SCM.WMS7.DTO.InvEx
{
    public enum BillingRateConstraintType
    {
        BillingRate,
        ResultValueSelect,
    }
}
