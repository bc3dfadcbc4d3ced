/*
 * Pairs a pick id with a shipping order id, both plain strings.
 */
namespace SCM.WMS7.DTO.Api
{
    public class BulkShortagePickDto
    {
        public string PICK_ID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
    }
}
