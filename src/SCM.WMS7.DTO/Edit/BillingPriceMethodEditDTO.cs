/*
 * A billing price method for a warehouse as edited: the business and charge types it covers, the
 * table and field its values come from, how rows are grouped and rates constrained, how decimals
 * are handled, and audit fields.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class BillingPriceMethodEditDTO
    {
        public string BILLING_BUSINESS_TYPE_SC { get; set; }
        /// <summary>
        /// GROUP_FILED keeps this spelling; like the other codes and flags here it is a plain
        /// string with no checks in this type.
        /// </summary>
        public string GROUP_FILED { get; set; }
        public string IS_ACTIVE { get; set; }
        public string IS_SYS_CREATED { get; set; }
        public string PRICE_METHOD_ID { get; set; }
        public string RATE_CONSTRAINT_FIELD { get; set; }
        public string STATISTICAL_MODE_SC { get; set; }
        public string VALUE_TABLE { get; set; }
        public string WH_ID { get; set; }
        public string BILLING_PACK_LEVEL { get; set; }
        public string CHARGE_TYPE_PSC { get; set; }
        public string CREATED_BY { get; set; }
        public System.DateTime? CREATED_DATE { get; set; }
        public string DATA_SOURCE_SC { get; set; }
        public string DECIMAL_DISPOSE_SC { get; set; }
        public string PRICE_METHOD_NAME { get; set; }
        public string UPDATED_BY { get; set; }
        public System.DateTime? UPDATED_DATE { get; set; }
        public string VALUE_FIELD { get; set; }
    }
}
