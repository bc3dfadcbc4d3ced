namespace SCM.WMS7.DTO.Edit
{
    public class LocationEditDTO
    {
        public string COLUMN { get; set; }
        public string DOUBLE_EXTENSION_RECORD { get; set; }
        public string LOC { get; set; }
        public string LOCATION_UDF1 { get; set; }
        public string LOC_CATEGORY_SC { get; set; }
        public string LOC_GROUP { get; set; }
        public decimal? LOC_LEVEL { get; set; }
        public string LOC_TEMPLATE_ID { get; set; }
        public string PT_LOGICAL_LOC { get; set; }
        public string ROW { get; set; }
        public string ZONE_ID { get; set; }
        public string LPN_TYPE_SC { get; set; }
        public decimal? PASSAGE { get; set; }
        public decimal? CAPACITY_VOLUME { get; set; }
        public decimal? CAPACITY_WEIGHT { get; set; }
        public decimal? HEIGHT { get; set; }
        public decimal? LENGTH { get; set; }
        public string LOC_USAGE_SC { get; set; }
        public decimal? MAX_CASE_QTY { get; set; }
        public decimal? MAX_LOT_KINDS_QTY { get; set; }
        public decimal? MAX_LPN_QTY { get; set; }
        public decimal? MAX_QTY { get; set; }
        public int? MAX_SKUCLASS_KINDS_QTY { get; set; }
        public int? MAX_SKUGROUP_KINDS_QTY { get; set; }
        public decimal? MAX_SKU_KINDS_QTY { get; set; }
        public string STATUS { get; set; }
        public decimal? WIDTH { get; set; }
    }
}
