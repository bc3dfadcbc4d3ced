/*
 * Holds one row per carrier and order source, with interface and URL text. EXECUTION_ORDER is
 * non-nullable and reads 0 when unset, whereas LINE_ID may be null.
 */
namespace SCM.WMS7.DTO.Query
{
    public class MultiPlatformQueryDTO
    {
        public string CARRIER_ID { get; set; }
        public string CUSTOMIZE_URL { get; set; }
        public decimal EXECUTION_ORDER { get; set; }
        public string EXPRESS_INTERFACE { get; set; }
        public string IS_ACTIVE { get; set; }
        public decimal? LINE_ID { get; set; }
        public string ORDER_SOURCE { get; set; }
        public string PRINTING_URL { get; set; }
    }
}
