namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status codes of a payable (billing_payable.STATUS, a decimal column, and its billing_invoice_status
    /// rows). A payable is created at CommonStatus.New (10) and confirmed from WAIT_EXECUTE, so WAIT_EXECUTE
    /// is 10; a reverse goes EXECUTED, WAIT_CARRIER_REVIEW, WAIT_EXECUTE. No other code is shown: the
    /// others take 20, 30 and 40 in that order.
    /// </summary>
    public enum PayableStatus
    {
        WAIT_EXECUTE = 10,
        WAIT_CARRIER_REVIEW = 20,
        EXECUTED = 30,
        NEED_MODIFY = 40,
    }
}
