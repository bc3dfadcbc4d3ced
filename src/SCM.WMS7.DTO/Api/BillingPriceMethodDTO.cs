/*
 * Settings for a billing price method: business type, pack level, decimal handling, grouping, rate
 * constraint, value table and field, statistical mode and time-period field.
 */
using SCM.WMS7.DTO.Enum;
namespace SCM.WMS7.DTO.Api
{
    public class BillingPriceMethodDTO
    {
        public string BILLING_BUSINESS_TYPE_SC { get; set; }
        public string BILLING_PACK_LEVEL { get; set; }
        public string DECIMAL_DISPOSE_SC { get; set; }
        public string GROUP_FILED { get; set; }
        public bool IS_CURRENT_TIME_PERIOD { get; set; }
        public string RATE_CONSTRAINT_FIELD { get; set; }
        public string STATISTICAL_MODE_SC { get; set; }
        public string TIME_PERIOD_FIELD { get; set; }
        public string VALUE_FIELD { get; set; }
        public string VALUE_TABLE { get; set; }
        /// <summary>
        /// A const is static, so it belongs to the class and is no part of any instance's data.
        /// </summary>
        public const string CURRENT_TIME_PERIOD = "CURRENT_TIME_PERIOD";
    }
}
