/*
 * InvMove is 0 and the default; Normal is 1.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum MoveType
    {
        InvMove,
        Normal,
    }
}
