/*
 * Holds a hand-label order's fields as plain properties: its id, carrier, status, the stacking
 * user and time, dimensions, weights, print count, update stamp and warehouse.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class HandLabelOrderEditDTO
    {
        public string HANDLABEL_ID { get; set; }

        // The columns of handlabel_order that the DTO lacked (it is mapped onto the row or filled from it).
        public string CARRIER_ID { get; set; }
        public string CARRIER_NAME { get; set; }
        public string HANDLABEL_STATUS { get; set; }
        public string HEAPPLATE_BY { get; set; }
        public DateTime? HEAPPLATE_DATE { get; set; }
        /// <summary>
        /// Dimensions, volume and measured weight are nullable, so unmeasured ones stay null;
        /// PRINT_NUMBER and THEORY_WEIGHT are not and default to 0.
        /// </summary>
        public decimal? HEIGHT { get; set; }
        public decimal? LENGTH { get; set; }
        public decimal PRINT_NUMBER { get; set; }
        public decimal THEORY_WEIGHT { get; set; }
        public decimal? TOTAL_PACKAGE_COUNT { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public decimal? VOLUME { get; set; }
        public decimal? WEIGHT { get; set; }
        public string WH_ID { get; set; }
        public decimal? WIDTH { get; set; }
    }
}
