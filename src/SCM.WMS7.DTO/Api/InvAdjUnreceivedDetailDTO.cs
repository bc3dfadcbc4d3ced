namespace SCM.WMS7.DTO.Api
{
    public class InvAdjUnreceivedDetailDTO
    {
        public decimal? ADJ_QTY { get; set; }
        public string CASE_ID { get; set; }
        public string LOC { get; set; }
        public string LPN_ID { get; set; }
        public string PACK_ID { get; set; }
        public string SKU_ID { get; set; }
        public string UOM_ID { get; set; }
    }
}
