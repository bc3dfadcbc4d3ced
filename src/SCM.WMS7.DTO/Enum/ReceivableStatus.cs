namespace SCM.WMS7.DTO.Enum
{
    public enum ReceivableStatus
    {
        Invoiced,
        Confirmed,
    }
}
