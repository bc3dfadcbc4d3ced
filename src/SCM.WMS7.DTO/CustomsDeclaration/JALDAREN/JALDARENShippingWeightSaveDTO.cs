/*
 * Save input for one shipping order: a nullable WEIGHT and BOX_WEIGHT plus an operation type
 * string.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.JALDAREN
{
    public class JALDARENShippingWeightSaveDTO
    {
        public decimal? BOX_WEIGHT { get; set; }
        public string ORDER_OPERATION_TYPE { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public decimal? WEIGHT { get; set; }
    }
}
