/*
 * Holds one string constant; IGNORED holds the text "IGNORED".
 */
namespace SCM.WMS7.DTO.Enum
{
    public static class ExpireControl
    {
        public const string IGNORED = "IGNORED";
    }
}
