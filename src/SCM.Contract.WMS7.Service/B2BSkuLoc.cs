namespace SCM.Contract.WMS7.Service
{
    /// <summary>
    /// A SKU's fixed location as sent in a location adjustment (the sku_loc columns, with the location set).
    /// </summary>
    public class B2BSkuLoc
    {
        public string OWNER_ID { get; set; }

        public string SKU_ID { get; set; }

        public string LOC { get; set; }

        public string SET_LOC_TYPE { get; set; }

        public string ASSIGN_LOC_RULE { get; set; }

        public string SKU_TOP { get; set; }

        public string SKU_UOM { get; set; }

        public string ROTATION { get; set; }

        public string TAG_NO { get; set; }

        public string SMALLEST_CASE { get; set; }

        public decimal SKU_PRIORITY { get; set; }

        public string LAST_PT_LOC { get; set; }
    }
}
