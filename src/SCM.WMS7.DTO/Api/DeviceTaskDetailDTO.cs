/*
 * Describes one device task detail line: source and target case, location and LPN, SKU fields,
 * owner, order and line ids, and quantities.
 */
namespace SCM.WMS7.DTO.Api
{
    public class DeviceTaskDetailDTO
    {
        public string CASE_ID { get; set; }
        public string DETAIL_ID { get; set; }
        public decimal? DETAIL_LINE_ID { get; set; }
        public string DITD_UDF2 { get; set; }
        public string DITD_UDF3 { get; set; }
        /// <summary>
        /// EXECUTE_QTY is non-nullable and defaults to 0, while QTY and TASK_QTY are nullable and
        /// stay null if unset.
        /// </summary>
        public decimal EXECUTE_QTY { get; set; }
        public string LOC { get; set; }
        public string LPN_ID { get; set; }
        public string ORDER_ID { get; set; }
        public decimal? ORDER_LINE_ID { get; set; }
        public string OWNER_ID { get; set; }
        public decimal? QTY { get; set; }
        /// <summary>
        /// SKU, SKU_ID and SKU_ATTR are separate strings, and nothing here links or checks them
        /// against each other.
        /// </summary>
        public string SKU { get; set; }
        public string SKU_ATTR { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public decimal? TASK_QTY { get; set; }
        public string TO_CASE_ID { get; set; }
        public string TO_LOC { get; set; }
        public string TO_LPN_ID { get; set; }
    }
}
