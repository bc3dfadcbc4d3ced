/*
 * Two string constants, List and MixedStorage, each holding its own name.
 */
namespace SCM.WMS7.DTO.Enum
{
    public static class LpnProperty
    {
        public const string List = "List";
        public const string MixedStorage = "MixedStorage";
    }
}
