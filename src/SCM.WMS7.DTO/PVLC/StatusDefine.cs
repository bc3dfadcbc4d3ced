/*
 * Defines the flags N and Y, each equal to its own letter.
 */
namespace SCM.WMS7.DTO.PVLC
{
    public static class StatusDefine
    {
        public const string N = "N";
        public const string Y = "Y";
    }
}
