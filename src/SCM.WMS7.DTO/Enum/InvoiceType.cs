namespace SCM.WMS7.DTO.Enum
{
    public enum InvoiceType
    {
        Payable,
        Receivable,
    }
}
