/*
 * Two system code constants, each string equal to its own name.
 */
namespace SCM.WMS7.DTO.Api.WmsLnev3
{
    public static class SysCodeConst
    {
        public const string CategoryLoc_Double = "CategoryLoc_Double";
        public const string CategoryLoc_Flat = "CategoryLoc_Flat";
    }
}
