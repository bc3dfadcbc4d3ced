/*
 * The three strategies are numbered 0 to 2 by position, so reordering them changes any stored
 * number.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum AllocateCheckStrategy
    {
        EVMENIX_拣货_分配库位剔除移动单中目标库位,
        CFB保质期策略,
        EVMENIX_拣货禁出移库的移动单库位,
    }
}
