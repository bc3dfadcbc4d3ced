/*
 * Y and N flag constants; as const they compile into callers.
 */
namespace SCM.WMS7.DTO.Other
{
    public static class ConstCode
    {
        public const string YN_N = "N";
        public const string YN_Y = "Y";
    }
}
