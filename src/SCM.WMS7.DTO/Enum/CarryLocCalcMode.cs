/*
 * Fixed is 0 and StockField is 1, so unset fields read as Fixed.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum CarryLocCalcMode
    {
        Fixed,
        StockField,
    }
}
