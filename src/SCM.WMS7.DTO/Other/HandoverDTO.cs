/*
 * Pairs an LPN id with its order id for a handover.
 */
namespace SCM.WMS7.DTO.Other
{
    public class HandoverDTO
    {
        public string LPN_ID { get; set; }
        public string ORDER_ID { get; set; }
    }
}
