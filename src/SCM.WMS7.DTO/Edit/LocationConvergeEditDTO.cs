/*
 * Holds one converge location setup: its customer, carrier, load, route and stop values, and its
 * order filters.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class LocationConvergeEditDTO
    {
        public string IS_ACTIVE { get; set; }
        public string LOC_CONVERGE { get; set; }
        public string LOC_CONVERGE_Mode { get; set; }
        public string LOC_CONVERGE_STATUS { get; set; }
        /// <summary>
        /// The filter list is null until set, and each filter repeats LOC_CONVERGE, which this
        /// class does not keep in step with its own value.
        /// </summary>
        public List<LocationConvergeOrderFilterEditDTO> location_converge_order_filter { get; set; }
        public decimal CARGO_ORDER { get; set; }
        public string CARRIER_ID { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string LOAD_ID { get; set; }
        public string LOC_UDF1 { get; set; }
        public string LOC_UDF2 { get; set; }
        public decimal MAX_SKU_VOLUME { get; set; }
        public string OWNER_ID { get; set; }
        public string ROUTE { get; set; }
        public string STOP { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
    }
}
