/*
 * Shares the Y and N flag codes as compile-time constants.
 */
namespace SCM.WMS7.DTO.Other.Options
{
    public static class StringEx
    {
        public const string CONST_NO = "N";
        public const string CONST_YES = "Y";
    }
}
