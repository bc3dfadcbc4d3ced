/*
 * Holds an order status, product channel, TradeNo and TransNo, all as strings.
 */
namespace SCM.WMS7.DTO.Api
{
    public class GetPaymentInfoDTO
    {
        public string OrderStatus { get; set; }
        public string ProductChannel { get; set; }
        public string TradeNo { get; set; }
        public string TransNo { get; set; }
    }
}
