namespace SCM.WMS7.DTO.Query
{
    public class InvAdjDetailQueryDTO
    {
        public string CASE_ID { get; set; }
        public decimal DIFF_QTY { get; set; }
        public string LOC { get; set; }
        public string LOT { get; set; }
        public string LPN_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
