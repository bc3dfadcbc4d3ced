namespace SCM.WMS7.DTO.Query
{
    public class SkuMaterialCostQueryDTO
    {
        public string CONFIRM_BY { get; set; }
        public DateTime? CONFIRM_DATE { get; set; }
        public string COST_STATUS { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string ID { get; set; }
        public string ORDRE_TYPE_SYS { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
        public decimal WMS_LINE_ID { get; set; }
        public string WMS_ORDER_ID { get; set; }
    }
}
