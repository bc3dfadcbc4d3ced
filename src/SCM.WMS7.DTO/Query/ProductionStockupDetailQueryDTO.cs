namespace SCM.WMS7.DTO.Query
{
    public class ProductionStockupDetailQueryDTO : SCM.WMS7.DTO.Api.IsDataCompleted
    {
        public bool IsCompleted { get; set; }
        public string STOCKUP_RULE_ID { get; set; }
        public string SKU_ID { get; set; }
        public string LOT_INFO { get; set; }
        public string PRODUCTION_STOCKUP_ID { get; set; }
        public string PRODUCTION_TYPE_SC { get; set; }
    }
}
