/*
 * Case is 0, Piece 1 and M 2; Case is the default.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum PackType
    {
        Case,
        Piece,
        M,
    }
}
