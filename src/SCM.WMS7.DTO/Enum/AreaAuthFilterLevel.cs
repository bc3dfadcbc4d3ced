/*
 * Area (8) and AREA (9) are distinct members, as are Zone and ZONE. The default of this type is
 * CurrentAndChildren, not Default.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum AreaAuthFilterLevel
    {
        CurrentAndChildren,
        Default,
        None,
        LPN,
        intent,
        NotLowerArea,
        LOC,
        Zone,
        Area,
        AREA,
        ZONE,
        高,
        库位,
    }
}
