/*
 * A one-member enum; NotAllocated is 0 and the default.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum InvMoveStatusEnum2
    {
        NotAllocated,
    }
}
