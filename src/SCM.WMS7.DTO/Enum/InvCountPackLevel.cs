namespace SCM.WMS7.DTO.Enum
{
    public enum InvCountPackLevel
    {
        WholeLpn,
        WholeCase,
        EA,
        CasePack,
    }
}
