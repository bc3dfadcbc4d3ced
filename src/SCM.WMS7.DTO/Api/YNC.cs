/*
 * String constants "Y" and "N"; as const values they are compiled into every caller that uses
 * them.
 */
namespace SCM.WMS7.DTO.Api
{
    public static class YNC
    {
        public const string N = "N";
        public const string Y = "Y";
    }
}
