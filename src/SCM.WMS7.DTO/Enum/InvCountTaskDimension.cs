/*
 * Six task dimensions numbered 0 to 5; SKU_LOC is 0 and the default.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum InvCountTaskDimension
    {
        SKU_LOC,
        LOC,
        ZONE,
        AREA,
        LOC_GROUP,
        ITEM_BIN,
    }
}
