/*
 * N and Y value constants, compiled into callers as literals.
 */
namespace SCM.WMS7.DTO.Other
{
    public static class DataBaseConstData
    {
        public const string Value_N = "N";
        public const string Value_Y = "Y";
    }
}
