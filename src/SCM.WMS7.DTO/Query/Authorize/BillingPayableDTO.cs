/*
 * Holds one payable with the party charged and the contract it falls under, the billing order and
 * transaction it came from, charge, tax and quantity totals, invoice and statement data, a sync
 * flag and audit fields. DetailList carries its BillingPayableDetailDTO lines and StatusList its
 * BillingPayableStatusDTO entries, both null until assigned.
 */
using System;
using System.Collections.Generic;

namespace SCM.WMS7.DTO.Query.Authorize
{
    /// <summary>The billing_payable row as sent to OMS (the columns in Pascal case).</summary>
    public class BillingPayableDTO
    {
        public string BillingBusinessTypeSc { get; set; }
        public string BillingExternOrderId { get; set; }
        public string BillingOrderId { get; set; }
        public string ChargeObjectId { get; set; }
        public string ChargeObjectName { get; set; }
        public string ContractId { get; set; }
        public string ContractName { get; set; }
        public string ContractTypeSc { get; set; }
        public DateTime? CreatedDate { get; set; }
        public List<BillingPayableDetailDTO> DetailList { get; set; }
        public string DomainName { get; set; }
        public string InvoiceNo { get; set; }
        public string InvoiceType { get; set; }
        public string IsEdiSyncOms { get; set; }
        /// <summary>
        /// PayableCharge, ReceivableCharge, TaxCharge and the quantity and contract totals are
        /// non-nullable, so unset values go out as 0. TotalOriginalCharge, TotalRpayableCharge and
        /// TotalTaxCharge stay null instead, and consumers cannot tell an unset non-nullable total
        /// from a real zero.
        /// </summary>
        public decimal PayableCharge { get; set; }
        public DateTime? PayableDate { get; set; }
        public string PayableFrom { get; set; }
        public string PayableId { get; set; }
        public string PayableUdf10 { get; set; }
        public string PaymentMode { get; set; }
        public decimal ReceivableCharge { get; set; }
        public string StatementBy { get; set; }
        public DateTime? StatementDate { get; set; }
        public string StatementId { get; set; }
        /// <summary>
        /// Status is a decimal here while BillingPayableStatusDTO.Status is an int, so copying one
        /// into the other needs an explicit conversion.
        /// </summary>
        public decimal Status { get; set; }
        public List<BillingPayableStatusDTO> StatusList { get; set; }
        public decimal TaxCharge { get; set; }
        public decimal TotalBillingQty { get; set; }
        public decimal TotalContractCharge { get; set; }
        public decimal TotalOriginalBillingQty { get; set; }
        public decimal? TotalOriginalCharge { get; set; }
        public decimal? TotalRpayableCharge { get; set; }
        public decimal? TotalTaxCharge { get; set; }
        public string TransactionId { get; set; }
        public string UpdatedBy { get; set; }
        public DateTime? UpdatedDate { get; set; }
        public string WhId { get; set; }
        public string WhName { get; set; }
    }
}
