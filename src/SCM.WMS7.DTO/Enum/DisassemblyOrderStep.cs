namespace SCM.WMS7.DTO.Enum
{
    public enum DisassemblyOrderStep
    {
        Stockup,
        Allocated,
        Picked,
        Closed,
        New,
    }
}
