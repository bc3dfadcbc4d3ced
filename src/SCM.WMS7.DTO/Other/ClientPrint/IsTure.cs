/*
 * Y and N string flags; each constant's value equals its name.
 */
namespace SCM.WMS7.DTO.Other.ClientPrint
{
    public static class IsTure
    {
        public const string Y = "Y";
        public const string N = "N";
    }
}
