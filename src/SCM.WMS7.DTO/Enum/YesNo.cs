/*
 * Maps the names Yes and No to the flag strings Y and N.
 */
namespace SCM.WMS7.DTO.Enum
{
    public static class YesNo
    {
        public const string No = "N";
        public const string Yes = "Y";
    }
}
