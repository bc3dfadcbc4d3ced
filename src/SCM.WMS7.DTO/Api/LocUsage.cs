/*
 * Holds string constants naming location usages; StorageLoc is the only one.
 */
namespace SCM.WMS7.DTO.Api
{
    public static class LocUsage
    {
        public const string StorageLoc = "StorageLoc";
    }
}
