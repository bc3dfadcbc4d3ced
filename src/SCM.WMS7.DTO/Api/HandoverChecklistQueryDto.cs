/*
 * Reports an order's handover status, with HANDOVER_NUMBER and YES_HANDOVER_NUMBER as int counts
 * that are 0 when unset.
 */
namespace SCM.WMS7.DTO.Api
{
    public class HandoverChecklistQueryDto
    {
        public string EXTERNAL_ORDER_ID { get; set; }
        public int HANDOVER_NUMBER { get; set; }
        public string HANDOVER_STATUS { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public int YES_HANDOVER_NUMBER { get; set; }
    }
}
