/*
 * One string constant, SYS_10055, whose value is its own name.
 */
namespace SCM.WMS7.DTO.Other.ClientPrint
{
    public static class RuleCode
    {
        public const string SYS_10055 = "SYS_10055";
    }
}
