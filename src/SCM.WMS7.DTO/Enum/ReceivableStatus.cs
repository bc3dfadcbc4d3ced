namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Receivable statuses as billing_receivable.STATUS stores them (the BillingInvoiceStatus steps): a receivable is
    /// confirmed at 20 (ReceivableService.Confirm moves it from 10) and invoiced at the step after, 30 (UpdateReceivableStatus
    /// refuses 30 before 20); a statement takes either and marks them 40.
    /// </summary>
    public enum ReceivableStatus
    {
        Invoiced = 30,
        Confirmed = 20,
    }
}
