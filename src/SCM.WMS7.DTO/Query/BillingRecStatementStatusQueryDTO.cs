/*
 * Holds one status step for an order, shaped like the payable statement status DTO: executor and
 * time, process status, SEQ_NO, description and status id.
 */
namespace SCM.WMS7.DTO.Query
{
    public class BillingRecStatementStatusQueryDTO
    {
        public string ORDER_ID { get; set; }
        public string EXECUTE_BY { get; set; }
        public System.DateTime? EXECUTE_DATE { get; set; }
        public string GUID { get; set; }
        public int PROCESS_STATUS { get; set; }
        public decimal SEQ_NO { get; set; }
        public string STATUS_DESC { get; set; }
        public int STATUS_ID { get; set; }
    }
}
