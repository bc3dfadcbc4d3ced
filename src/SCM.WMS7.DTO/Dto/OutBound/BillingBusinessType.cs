/*
 * Names two billing business types; by declaration order Rental is 0 and Storage is 1.
 */
namespace SCM.WMS7.DTO.Dto.OutBound
{
    public enum BillingBusinessType
    {
        Rental,
        Storage,
    }
}
