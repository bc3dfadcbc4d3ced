/*
 * Yes and No map to the flag strings Y and N.
 */
namespace SCM.WMS7.DTO.Inv
{
    public static class TableYN
    {
        public const string No = "N";
        public const string Yes = "Y";
    }
}
