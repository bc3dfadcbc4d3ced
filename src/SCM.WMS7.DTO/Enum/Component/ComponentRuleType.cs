/*
 * Allocation is 0 and the default; the second member, value 1, has a non-ASCII name.
 */
namespace SCM.WMS7.DTO.Enum.Component
{
    public enum ComponentRuleType
    {
        Allocation,
        分配规则,
    }
}
