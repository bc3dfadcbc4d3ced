/*
 * Enumerates five putaway mutex scopes, Zone through AdjacentLoc, numbered 0 to 4 in order.
 */
namespace SCM.WMS7.Model.Models.Enum
{
    public enum SkuPutawayMutexType
    {
        Zone,
        LocGroup,
        Loc,
        FreeLoc,
        AdjacentLoc,
    }
}
