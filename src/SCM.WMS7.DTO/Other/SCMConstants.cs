/*
 * Defines Y/N flag strings; YBigC and FLAG_Y hold the same value.
 */
namespace SCM.WMS7.DTO.Other
{
    public static class SCMConstants
    {
        public const string FLAG_N = "N";
        public const string FLAG_Y = "Y";
        public const string YBigC = "Y";
    }
}
