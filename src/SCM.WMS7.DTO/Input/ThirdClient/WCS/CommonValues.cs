/*
 * Yes and No map to the single-letter flag strings Y and N.
 */
namespace SCM.WMS7.DTO.Input.ThirdClient.WCS
{
    public static class CommonValues
    {
        public const string Yes = "Y";
        public const string No = "N";
    }
}
