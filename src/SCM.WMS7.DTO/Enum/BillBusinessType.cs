namespace SCM.WMS7.DTO.Enum
{
    public enum BillBusinessType
    {
        Storage,
        Outbound,
        Movement,
        Transfer,
        Otransfer,
        Inbound,
        InvCount,
        Rental,
        Vas,
    }
}
