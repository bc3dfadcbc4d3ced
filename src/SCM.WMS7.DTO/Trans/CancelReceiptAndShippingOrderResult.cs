/*
 * Carries one cancellation result as strings: the message and result value, the receipt and
 * shipping order ids, and the request line data.
 */
namespace SCM.WMS7.DTO.Trans
{
    public class CancelReceiptAndShippingOrderResult
    {
        public string EXEC_MESSAGE { get; set; }
        public string EXEC_RESULT { get; set; }
        public string RECEIPT_ID { get; set; }
        public string REQUEST_LINE_DATA { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
    }
}
