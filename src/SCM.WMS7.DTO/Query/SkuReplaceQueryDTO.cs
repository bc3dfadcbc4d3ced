namespace SCM.WMS7.DTO.Query
{
    public class SkuReplaceQueryDTO
    {
        public string IS_ACTIVE { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID1 { get; set; }
        public string SKU_ID10 { get; set; }
        public string SKU_ID2 { get; set; }
        public string SKU_ID3 { get; set; }
        public string SKU_ID4 { get; set; }
        public string SKU_ID5 { get; set; }
        public string SKU_ID6 { get; set; }
        public string SKU_ID7 { get; set; }
        public string SKU_ID8 { get; set; }
        public string SKU_ID9 { get; set; }
        public string SKU_NAME1 { get; set; }
        public string SUBSTITUTE_CODE_GROUP { get; set; }
    }
}
