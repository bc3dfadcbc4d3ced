/*
 * Carries a cancellation request: OrderIds as one string, a reason, a user, and bool flags for
 * allocation, pick, shipping, stock-up and IsExId, each false unless set.
 */
namespace SCM.WMS7.DTO.ReturnResult
{
    public class CancelOutboundItem
    {
        public string CancelReason { get; set; }
        public string CancelUser { get; set; }
        public bool IsCancelAllocate { get; set; }
        public bool IsCancelPick { get; set; }
        public bool IsCancelShipping { get; set; }
        public bool IsCancleStockup { get; set; }
        public bool IsExId { get; set; }
        public string OrderIds { get; set; }
    }
}
