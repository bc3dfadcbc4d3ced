/*
 * A one-member enum; Release is 0 and the default.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum InvInvetoryHoldStatus
    {
        Release,
    }
}
