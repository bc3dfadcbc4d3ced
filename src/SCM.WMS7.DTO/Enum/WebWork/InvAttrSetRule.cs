/*
 * Nests rule scope codes for inventory attribute rules; I_REPED is the only one.
 */
namespace SCM.WMS7.DTO.Enum.WebWork
{
    public static class InvAttrSetRule
    {
        public static class RULE_SCOPE_SC
        {
            public const string I_REPED = "I_REPED";
        }
    }
}
