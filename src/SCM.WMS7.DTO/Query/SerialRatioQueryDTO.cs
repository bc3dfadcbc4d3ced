/*
 * Pairs SERIAL_RULE_ID and BUSINESS_TYPE_SC under a decimal LINE_ID.
 */
namespace SCM.WMS7.DTO.Query
{
    public class SerialRatioQueryDTO
    {
        public string BUSINESS_TYPE_SC { get; set; }
        public decimal LINE_ID { get; set; }
        public string SERIAL_RULE_ID { get; set; }
    }
}
