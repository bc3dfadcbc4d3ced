/*
 * Enum with a single member, UnHold, whose underlying value is 0.
 */
namespace SCM.WMS7.Service.Master.DTO.Customer
{
    public enum TiplateStatusEnum
    {
        UnHold,
    }
}
