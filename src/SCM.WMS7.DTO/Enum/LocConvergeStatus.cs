namespace SCM.WMS7.DTO.Enum
{
    public enum LocConvergeStatus
    {
        Free,
        Occupy,
        Partoccupy,
        Section,
        Full,
        Start,
    }
}
