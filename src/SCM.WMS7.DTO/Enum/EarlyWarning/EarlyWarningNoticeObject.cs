/*
 * Four notice targets numbered 0 to 3: Owner, Customer, Carrier, Vendor.
 */
namespace SCM.WMS7.DTO.Enum.EarlyWarning
{
    public enum EarlyWarningNoticeObject
    {
        Owner,
        Customer,
        Carrier,
        Vendor,
    }
}
