/*
 * Holds one filter line of a billing rate: a field, a table, an operator and a value, plus group
 * and logic strings for combining lines.
 */
namespace SCM.WMS7.DTO.Query.QueryDto.Master
{
    public class BillingRateDataFilter
    {
        public string CONTRACT_ID { get; set; }
        public string RATE_ID { get; set; }
        public string FILTER_FIELD { get; set; }
        public string FILTER_TABLE { get; set; }
        public string FILTER_VALUE { get; set; }
        public string GROUP { get; set; }
        public decimal LINE_ID { get; set; }
        public string LOGIC { get; set; }
        public string OPERATOR { get; set; }
        public string WH_ID { get; set; }
    }
}
