/*
 * Adds an order type and a customer to the shipping order detail edit model.
 */
namespace SCM.WMS7.DTO.Customization
{
    public class PriraTixShippingDetail : global::SCM.WMS7.DTO.Edit.ShippingOrderDetailEditDTO
    {
        public string ORDER_TYPE_SC { get; set; }
        public string CUSTOMER_ID { get; set; }
    }
}
