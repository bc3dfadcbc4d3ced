// Stand-in for another system of the suite (SCM.Message.DTO.WMSDTO), which can't be had: declared from its uses in src/.
namespace SCM.Message.DTO.WMSDTO
{
    public class OutReviewOrderMessageDTO
    {
        public string WH_ID { get; set; }
        public string OrderId { get; set; }
        public string ShippingOrderId { get; set; }
        public string ShippingPackingId { get; set; }
        public string Type { get; set; }
        public string CartonNo { get; set; }
        public string OWNER_ID { get; set; }
    }
}
