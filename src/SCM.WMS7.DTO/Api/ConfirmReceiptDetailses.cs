/*
 * Holds a shipping order id, an optional line id and a receipt quantity.
 */
namespace SCM.WMS7.DTO.Api
{
    public class ConfirmReceiptDetailses
    {
        public decimal? LineId { get; set; }
        public decimal ReceiptQty { get; set; }
        public string ShippingOrderId { get; set; }
    }
}
