/*
 * Carries one order line's arguments: its line id as both nullable LINE_ID and LineId, owner, SKU,
 * and VasQty, PackQty and VasCompleteQty.
 */
namespace SCM.WMS7.Service.Common.Other
{
    public class VasOrderDetailArgs
    {
        public decimal? LINE_ID { get; set; }
        public decimal LineId { get; set; }
        public string OwnerId { get; set; }
        public string SkuId { get; set; }
        public decimal VasQty { get; set; }
        public decimal PackQty { get; set; }
        public decimal VasCompleteQty { get; set; }
    }
}
