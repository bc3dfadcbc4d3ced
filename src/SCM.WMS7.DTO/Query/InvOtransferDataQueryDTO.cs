namespace SCM.WMS7.DTO.Query
{
    public class InvOtransferDataQueryDTO
    {
        public decimal AVAILABLE_QTY { get; set; }
        public string CASE_ID { get; set; }
        public string LOC { get; set; }
        public string LPN_ID { get; set; }
    }
}
