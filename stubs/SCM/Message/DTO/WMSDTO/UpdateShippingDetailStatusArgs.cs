// Stand-in for another system of the suite (SCM.Message.DTO.WMSDTO), which can't be had: declared from its uses in src/.
namespace SCM.Message.DTO.WMSDTO
{
    public class UpdateShippingDetailStatusArgs
    {
        public decimal LineId { get; set; }
        public int StatusId { get; set; }
        public int ProcessStatus { get; set; }
        public string OwnerId { get; set; }
        public string SkuId { get; set; }
        public decimal? ShippedQty { get; set; }
        public decimal? InvQty { get; set; }
        public decimal? AvailableQty { get; set; }
        public decimal? UnAvailableQty { get; set; }
    }
}
