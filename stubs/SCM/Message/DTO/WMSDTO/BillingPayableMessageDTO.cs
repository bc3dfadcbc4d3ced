// Stand-in for another system of the suite (SCM.Message.DTO.WMSDTO), which can't be had: declared from its uses in src/.
namespace SCM.Message.DTO.WMSDTO
{
    public class BillingPayableMessageDTO
    {
        public string WH_ID { get; set; }
        public string PAYABLE_ID { get; set; }
        public int STATUS { get; set; }
        public bool IS_FORWARD { get; set; }
        public string UPDATED_BY { get; set; }
        public string UPDATED_BY_NAME { get; set; }
    }
}
