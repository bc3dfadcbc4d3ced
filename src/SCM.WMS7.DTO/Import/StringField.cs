/*
 * Holds the flag strings Y and N under the names YES and NO.
 */
namespace SCM.WMS7.DTO.Import
{
    public static class StringField
    {
        public const string NO = "N";
        public const string YES = "Y";
    }
}
