/*
 * Declares a plain property bag for one billing receivable detail. It has no logic, so every value
 * is whatever the filling query or the caller sets, and serializers see the property names exactly
 * as written.
 */
namespace SCM.WMS7.DTO.Api
{
    /// <summary>The billing_receivable_detail row as sent to OMS (filled by GetBillingReceivable's SubquerySearch Include: the columns in Pascal case).</summary>
    public class BillingReceivableDetailDTO
    {
        public string ChargeTypeSc { get; set; }
        public string ChargeTypeName { get; set; }
        public string BillingConstraintField { get; set; }
        public string BillingConstraintValue { get; set; }
        public string BillingEntityId { get; set; }
        public string BillingField { get; set; }
        public string BillingLevelFiled { get; set; }
        public string BillingLevelValueId { get; set; }
        public decimal? BillingPrice { get; set; }
        public decimal? BillingQty { get; set; }
        public string BillingReceivableDetailId { get; set; }
        public string BillingTable { get; set; }
        public string CalculateType { get; set; }
        public decimal? ConfirmedCharge { get; set; }
        /// <summary>
        /// ContractCharge, LineId, LowCharge and OriginalBillingQty are non-nullable decimals, so
        /// they read 0 when never set. The other amounts and prices are nullable and read null, so
        /// code that sums or compares them must handle null separately from zero.
        /// </summary>
        public decimal ContractCharge { get; set; }
        public decimal? ContractPrice { get; set; }
        public string CurrencySc { get; set; }
        public string CustomerId { get; set; }
        /// <summary>
        /// IsSys is a string rather than a bool, so it holds whatever flag text the source
        /// supplies.
        /// </summary>
        public string IsSys { get; set; }
        /// <summary>
        /// LevelLineId is nullable while LineId is not, so a detail can lack a level line but
        /// always has some line value, 0 if unset.
        /// </summary>
        public decimal? LevelLineId { get; set; }
        public decimal LineId { get; set; }
        public decimal LowCharge { get; set; }
        public decimal OriginalBillingQty { get; set; }
        public decimal? OriginalCharge { get; set; }
        public string OwnerId { get; set; }
        public string PriceMethodId { get; set; }
        public string RateId { get; set; }
        public decimal? ReceivableCharge { get; set; }
        public string ReceivableId { get; set; }
        public string ReceivableStatusSc { get; set; }
        public string TaxCategory { get; set; }
        public decimal? TaxCharge { get; set; }
        public decimal? TaxRate { get; set; }
        public string TimePeriod { get; set; }
        public string WhId { get; set; }
    }
}
