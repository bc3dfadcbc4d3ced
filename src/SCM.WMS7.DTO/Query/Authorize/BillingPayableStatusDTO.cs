namespace SCM.WMS7.DTO.Query.Authorize
{
    public class BillingPayableStatusDTO
    {
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string EXECUTE_BY { get; set; }
        public DateTime? EXECUTE_DATE { get; set; }
        public string GUID { get; set; }
        public string INVOICE_ID { get; set; }
        public string INVOICE_TYPE { get; set; }
        public decimal SEQ_NO { get; set; }
        public int STATUS { get; set; }
        public string STATUS_NAME { get; set; }
        public string UPDATED_BY { get; set; }
        public string WH_ID { get; set; }
    }
}
