/*
 * Wave is 0 and InvCount is 1, so an unset field reads as Wave.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum AssignType
    {
        Wave,
        InvCount,
    }
}
