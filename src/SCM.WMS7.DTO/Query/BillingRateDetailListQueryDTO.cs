/*
 * Holds a rate detail row for listing: rate id and name, line, price and effective date range,
 * with every value nullable.
 */
using System;
namespace SCM.WMS7.DTO.Query
{
    public class BillingRateDetailListQueryDTO
    {
        public decimal? LINE_ID { get; set; }
        public decimal? PRICE { get; set; }
        public string RATE_ID { get; set; }
        public string RATE_NAME { get; set; }
        public DateTime? EFFECTIVE_DATE { get; set; }
        public DateTime? EXPIRATION_DATE { get; set; }
    }
}
