/*
 * One charge line of a payable. It holds the charge type, rate and price method, billed and
 * original quantities, contract and low charges, tax category, rate and charge, status, time
 * period and five user fields. PayableId links it to its payable, and ReceivableId and ReceivedId
 * link it to receivable records.
 */
using System;
using System.Collections.Generic;

namespace SCM.WMS7.DTO.Query.Authorize
{
    /// <summary>The billing_payable_detail row as sent to OMS (the columns in Pascal case).</summary>
    public class BillingPayableDetailDTO
    {
        public string BillingLevelFiled { get; set; }
        public string BillingLevelValueId { get; set; }
        public string BillingPayableDetailId { get; set; }
        public decimal? BillingPrice { get; set; }
        public decimal? BillingQty { get; set; }
        public string CalculateType { get; set; }
        public string ChargeTypeName { get; set; }
        public string ChargeTypeSc { get; set; }
        /// <summary>
        /// ContractCharge, LowCharge, OriginalBillingQty and LineId are non-nullable and read 0
        /// when unset, while BillingPrice, BillingQty, PayableCharge and the tax amounts are
        /// nullable.
        /// </summary>
        public decimal ContractCharge { get; set; }
        public decimal? ContractPrice { get; set; }
        public string IsSys { get; set; }
        public decimal? LevelLineId { get; set; }
        public decimal LineId { get; set; }
        public decimal LowCharge { get; set; }
        public decimal OriginalBillingQty { get; set; }
        public decimal? OriginalCharge { get; set; }
        public decimal? PayableCharge { get; set; }
        public string PayableDremark { get; set; }
        public string PayableDudf1 { get; set; }
        public string PayableDudf2 { get; set; }
        public string PayableDudf3 { get; set; }
        public string PayableDudf4 { get; set; }
        public string PayableDudf5 { get; set; }
        public string PayableId { get; set; }
        public string PayableStatusSc { get; set; }
        public string PriceMethodId { get; set; }
        public string RateId { get; set; }
        public string ReceivableId { get; set; }
        public string ReceivedId { get; set; }
        public string TaxCategory { get; set; }
        public decimal? TaxCharge { get; set; }
        public decimal? TaxRate { get; set; }
        public string TimePeriod { get; set; }
        public string WhId { get; set; }
    }
}
