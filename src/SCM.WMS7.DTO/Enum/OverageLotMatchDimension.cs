/*
 * Seven dimensions numbered 0 to 6; LOCATION is 0 and EachLocationMatch is 3, distinct values.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum OverageLotMatchDimension
    {
        LOCATION,
        ZONE,
        COUNT_AREA,
        EachLocationMatch,
        EachZoneMatch,
        EachAreaMatch,
        EachWarehouseMatch,
    }
}
