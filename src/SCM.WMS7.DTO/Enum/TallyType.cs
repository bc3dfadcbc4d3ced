/*
 * Names tally scopes by location, zone or area, numbered zero to two.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum TallyType
    {
        LOC,
        ZONE,
        AREA,
    }
}
