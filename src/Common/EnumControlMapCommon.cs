using Quantum.Framework;

namespace SCM.WMS7.Service.Common
{
    public static class EnumControlMapCommon
    {
        /// <summary>Refreshes the cache of the enum-to-table control map after a commit; the tree shows neither the
        /// map's table nor its cache key, so it is refused here.</summary>
        public static void EnumMapTableDataToCache(IWmsWorkContext unity)
        {
            throw new NotSupportedException("EnumControlMapCommon.EnumMapTableDataToCache is not in this tree.");
        }
    }
}
