/*
 * Holds one string constant, Y, whose value equals its own name.
 */
namespace SCM.WMS7.DTO.Client
{
    public static class DBTableIdentity
    {
        public const string Y = "Y";
    }
}
