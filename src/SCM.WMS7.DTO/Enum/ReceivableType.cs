namespace SCM.WMS7.DTO.Enum
{
    public enum ReceivableType
    {
        Receivable,
        Payable,
    }
}
