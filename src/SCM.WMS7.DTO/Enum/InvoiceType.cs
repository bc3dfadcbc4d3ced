namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// The kind of bill a billing_invoice_status row belongs to, stored as text: receivable "10", payable "20"
    /// (the codes InboundInfoService.21 and TorbezaService.2 compare with).
    /// </summary>
    public static class InvoiceType
    {
        public const string Payable = "20";
        public const string Receivable = "10";
    }
}
