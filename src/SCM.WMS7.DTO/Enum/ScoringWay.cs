/*
 * A one-member enum; K直接扣分法 is 0 and the default.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum ScoringWay
    {
        K直接扣分法,
    }
}
