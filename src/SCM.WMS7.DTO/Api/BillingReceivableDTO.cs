/*
 * One receivable with its detail and status lists: warehouse and domain, billing business type and
 * order references, charge object, contract, customer and owner, invoice, payable and receivable
 * charges, tax and quantity totals, statement link, UDF slots and audit fields.
 */
namespace SCM.WMS7.DTO.Api
{
    /// <summary>The billing_receivable row as sent to OMS (BaseInfoService.GetBillingReceivable fills it by SubquerySearch: the columns in Pascal case).</summary>
    public class BillingReceivableDTO
    {
        /// <summary>
        /// DetailList and StatusList stay null unless assigned; nothing here creates them, so
        /// readers must test for null before iterating.
        /// </summary>
        public List<BillingReceivableDetailDTO> DetailList { get; set; }
        public string DomainName { get; set; }
        public string ReceivableFrom { get; set; }
        public List<BillingReceivableStatusDTO> StatusList { get; set; }
        public string WhId { get; set; }
        public string WhName { get; set; }
        public string BillingBusinessTypeSc { get; set; }
        public string BillingEntityId { get; set; }
        public string BillingExternOrderId { get; set; }
        public string BillingOrderId { get; set; }
        public string BillingParty { get; set; }
        public string ChargeObjectId { get; set; }
        public string ChargeObjectName { get; set; }
        public string ContractId { get; set; }
        public string ContractName { get; set; }
        public string ContractTypeSc { get; set; }
        /// <summary>
        /// All four dates are nullable, so an unset date reads null instead of DateTime.MinValue.
        /// </summary>
        public System.DateTime? CreatedDate { get; set; }
        public string CustomerId { get; set; }
        public string InvoiceNo { get; set; }
        public string InvoiceType { get; set; }
        /// <summary>
        /// A string rather than a bool, so it holds whatever text the source value carries.
        /// </summary>
        public string IsEdiSyncOms { get; set; }
        public string OwnerId { get; set; }
        /// <summary>
        /// PayableCharge, ReceivableCharge, TaxCharge, Status and both billing quantity totals are
        /// plain decimals that read 0 when unset, while the four Total*Charge fields are nullable
        /// and read null.
        /// </summary>
        public decimal PayableCharge { get; set; }
        public string PayableId { get; set; }
        public string PaymentMode { get; set; }
        public decimal ReceivableCharge { get; set; }
        public System.DateTime? ReceivableDate { get; set; }
        public string ReceivableId { get; set; }
        public string ReceivableRemark { get; set; }
        public string ReceivableUdf1 { get; set; }
        public string ReceivableUdf10 { get; set; }
        public string ReceivableUdf2 { get; set; }
        public string ReceivableUdf3 { get; set; }
        public string ReceivableUdf5 { get; set; }
        public string ReceivableUdf6 { get; set; }
        public string ReceivableUdf7 { get; set; }
        public string ReceivableUdf9 { get; set; }
        public string StatementBy { get; set; }
        public System.DateTime? StatementDate { get; set; }
        public string StatementId { get; set; }
        public decimal Status { get; set; }
        public decimal TaxCharge { get; set; }
        public decimal TotalBillingQty { get; set; }
        public decimal? TotalContractCharge { get; set; }
        public decimal TotalOriginalBillingQty { get; set; }
        public decimal? TotalOriginalCharge { get; set; }
        public decimal? TotalReceivableCharge { get; set; }
        public decimal? TotalTaxCharge { get; set; }
        public string TransactionId { get; set; }
        public string UpdatedBy { get; set; }
        public System.DateTime? UpdatedDate { get; set; }
    }
}
