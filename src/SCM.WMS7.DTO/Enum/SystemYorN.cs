/*
 * Holds the strings N and Y as constants for yes/no flag values.
 */
namespace SCM.WMS7.DTO.Enum
{
    public static class SystemYorN
    {
        public const string N = "N";
        public const string Y = "Y";
    }
}
