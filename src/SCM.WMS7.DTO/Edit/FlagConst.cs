/*
 * Names the two flag strings "N" and "Y" as compile-time constants.
 */
namespace SCM.WMS7.DTO.Edit
{
    public static class FlagConst
    {
        public const string N = "N";
        public const string Y = "Y";
    }
}
