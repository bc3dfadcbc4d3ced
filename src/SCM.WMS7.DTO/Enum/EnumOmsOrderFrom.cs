/*
 * FromOms is 0 and the default; FromEdi is 1.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum EnumOmsOrderFrom
    {
        FromOms,
        FromEdi,
    }
}
