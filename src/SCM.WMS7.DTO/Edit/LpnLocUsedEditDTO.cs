/*
 * Holds one location-usage row keyed by GUID. Its quantity and load limit are nullable decimals,
 * and the limit's unit is carried separately as text.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class LpnLocUsedEditDTO
    {
        public string GUID { get; set; }
        public string IS_ACTIVE { get; set; }
        public decimal? LOC_USED_QTY { get; set; }
        public string LPN_TYPE_SC { get; set; }
        public string LOC_CATEGORY_SC { get; set; }
        public string LOC_USAGE_SC { get; set; }
        public decimal? PALLET_LOAD_LIMIT_VAL { get; set; }
        public string PALLET_LOAD_LIMIT_VAL_UOM { get; set; }
    }
}
