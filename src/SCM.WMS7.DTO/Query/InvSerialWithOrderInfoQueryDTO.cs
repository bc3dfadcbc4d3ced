/*
 * Carries the external order id with the order and receipt type codes and their names as plain
 * strings.
 */
namespace SCM.WMS7.DTO.Query
{
    public class InvSerialWithOrderInfoQueryDTO
    {
        public string EXTERNAL_ORDER_ID { get; set; }
        public string ORDER_TYPE_Name { get; set; }
        public string ORDER_TYPE_SC { get; set; }
        public string RECEIPT_TYPE_Name { get; set; }
        public string RECEIPT_TYPE_SC { get; set; }
    }
}
