/*
 * Carries seven string filters in camelCase, among them external order, factory, warehouse and
 * three UDF values, for a batch packing-info query.
 */
namespace SCM.WMS7.DTO.Query
{
    public class BatchPackingInfoQueryDTO
    {
        public string externalOrderId { get; set; }
        public string factoryId { get; set; }
        public string shippingOrderSource { get; set; }
        public string udf11 { get; set; }
        public string udf19 { get; set; }
        public string udf20 { get; set; }
        public string wareHouseId { get; set; }
    }
}
