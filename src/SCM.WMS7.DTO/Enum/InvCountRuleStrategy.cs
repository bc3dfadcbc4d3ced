/*
 * A one-member enum; DiffClose is 0 and the default.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum InvCountRuleStrategy
    {
        DiffClose,
    }
}
