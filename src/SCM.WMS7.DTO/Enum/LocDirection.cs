/*
 * Fifteen directions numbered 0 to 14 by position: Desc 0, Asc 13, Down 14.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum LocDirection
    {
        Desc,
        BitToTop,
        Q,
        Z,
        Array,
        Next,
        Up,
        Positive,
        Reversed,
        Left,
        FWD,
        Forward,
        Backward,
        Asc,
        Down,
    }
}
