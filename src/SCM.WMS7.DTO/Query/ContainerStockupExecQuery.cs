/*
 * Carries a single value, the shipping order id, for container stock-up.
 */
namespace SCM.WMS7.DTO.Query
{
    public class ContainerStockupExecQuery
    {
        public string SHIPPING_ORDER_ID { get; set; }
    }
}
