/*
 * Flat row of strings for one shipping order entry used in wave building. It holds the SKU with
 * its owner and class id, two unit pairs (UOM and EA_UOM, each an id and a name), a wave template
 * id and SO_UDF1. It also holds three customer id and name pairs: the main one, UP_ and NEXT_.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.JALDAREN
{
    public class JALDARENWaveDetailDTO
    {
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
        public string EA_UOM_ID { get; set; }
        public string EA_UOM_NAME { get; set; }
        public string NEXT_CUSTOMER_ID { get; set; }
        public string NEXT_CUSTOMER_NAME { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_CLASS_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string SO_UDF1 { get; set; }
        public string UOM_ID { get; set; }
        public string UOM_NAME { get; set; }
        public string UP_CUSTOMER_ID { get; set; }
        public string UP_CUSTOMER_NAME { get; set; }
        public string WAVE_TEMPLATE_ID { get; set; }
    }
}
