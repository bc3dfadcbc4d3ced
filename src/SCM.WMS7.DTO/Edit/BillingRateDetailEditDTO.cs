/*
 * One price line of a billing rate: break and step quantities, price and holiday price, unit, time
 * period, and the constraint and group value it applies to.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class BillingRateDetailEditDTO
    {
        public string CONSTRAINT_ID { get; set; }
        public string GROUP_VALUE_ID { get; set; }
        public decimal? LINE_ID { get; set; }
        public string RATE_ID { get; set; }
        public string WH_ID { get; set; }
        public string BILLING_UNIT { get; set; }
        /// <summary>
        /// BREAK is non-nullable and reads 0 when absent; STEP, PRICE and DEFAULT_CHARGE are
        /// nullable.
        /// </summary>
        public decimal BREAK { get; set; }
        public int? DEFAULT_CHARGE { get; set; }
        public decimal? HOLIDAY_PRICE { get; set; }
        public string HOLIDAY_TYPE { get; set; }
        public decimal? PRICE { get; set; }
        public string PRICE_METHOD_ID { get; set; }
        public string RL_DESC { get; set; }
        public decimal? STEP { get; set; }
        public string TIME_PERIOD { get; set; }
    }
}
