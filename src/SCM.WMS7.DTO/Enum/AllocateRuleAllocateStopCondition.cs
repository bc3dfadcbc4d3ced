/*
 * Qty_and_Attrition is value 0, so it is what an unset field of this type holds.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum AllocateRuleAllocateStopCondition
    {
        Qty_and_Attrition,
    }
}
