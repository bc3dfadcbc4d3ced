/*
 * Holds one location-use row: the location category and usage, the pallet type, a pallet load
 * limit with its unit, and an active flag.
 */
namespace SCM.WMS7.DTO.Query
{
    /// <summary>A pallet location use (lpn_loc_used), as listed.</summary>
    public class LpnLocUsedQueryDTO
    {
        public string GUID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string LOC_CATEGORY_SC { get; set; }
        public string LOC_USAGE_SC { get; set; }
        public string LPN_TYPE_SC { get; set; }
        public decimal? PALLET_LOAD_LIMIT_VAL { get; set; }
        public string PALLET_LOAD_LIMIT_VAL_UOM { get; set; }
    }
}
