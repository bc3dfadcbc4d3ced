namespace SCM.WMS7.DTO.Enum
{
    public enum DisassemblyDetailStatus
    {
        Disassembly,
        Closed,
    }
}
