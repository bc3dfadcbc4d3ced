namespace SCM.WMS7.DTO.Api
{
    public class ConfirmReceiptDetailses
    {
        public string LineId { get; set; }
        public decimal? ReceiptQty { get; set; }
        public string ShippingOrderId { get; set; }
    }
}
