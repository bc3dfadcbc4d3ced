namespace SCM.WMS7.DTO.Query
{
    public class LocationQueryDTO
    {
        public string IS_ACTIVE { get; set; }
        public string LOC { get; set; }
        public string LOCATION_UDF2 { get; set; }
        public string LOC_USAGE_SC { get; set; }
        public decimal? MAX_LPN_QTY { get; set; }
        public string PK_LOGICAL_LOC { get; set; }
        public string STATUS { get; set; }
        public string ZONE_ID { get; set; }
        public ZoneQueryDTO ZONE_INFO { get; set; }
        public string LocationID { get; set; }
        public decimal? LOAD_FACTOR { get; set; }
        public string LocationName { get; set; }
        public string AREA_ID { get; set; }
    }
}
