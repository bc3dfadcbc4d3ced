namespace SCM.WMS7.DTO.Query
{
    /// <summary>A distribute_customer row: ShippingWaveService.GetDistributeCustomers fills it from the table, and the wave distribution (BaseInfoService.ShippingWaveDistribute) maps it from and back onto the entity.</summary>
    public class DistributeCustomerQueryDTO
    {
        public DateTime? CREATED_DATE { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string DISTRIBUTE_CUSTOMER_ID { get; set; }
        public string GROUP { get; set; }
        public string GUID { get; set; }
        public string LOT_ATTR01 { get; set; }
        public string OWNER_ID { get; set; }
        public decimal PRIORITY { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_PROPERTY { get; set; }
        public string WAVE_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
