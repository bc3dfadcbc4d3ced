/*
 * Pairs a shipping order id with a SKU id, both as strings.
 */
namespace SCM.WMS7.DTO.Undefined
{
    public class AllocatedApiDTO
    {
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
    }
}
