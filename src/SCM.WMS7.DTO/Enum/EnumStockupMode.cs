/*
 * PICK is 0 and the default; PIECE is 1.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum EnumStockupMode
    {
        PICK,
        PIECE,
    }
}
