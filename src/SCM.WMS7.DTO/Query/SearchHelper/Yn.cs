/*
 * Supplies "N" and "Y" as const strings, which compile into every caller.
 */
namespace SCM.WMS7.DTO.Query.SearchHelper
{
    public static class Yn
    {
        public const string N = "N";
        public const string Y = "Y";
    }
}
