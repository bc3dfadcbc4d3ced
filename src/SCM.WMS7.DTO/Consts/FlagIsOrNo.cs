/*
 * Flag constants N and Y, each equal to its own name.
 */
namespace SCM.WMS7.DTO.Consts
{
    public static class FlagIsOrNo
    {
        public const string N = "N";
        public const string Y = "Y";
    }
}
