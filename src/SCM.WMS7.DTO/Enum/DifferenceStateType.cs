/*
 * Three kinds, Case 0, Piece 1 and Other 2, in DifferenceState's pair order.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum DifferenceStateType
    {
        Case,
        Piece,
        Other,
    }
}
