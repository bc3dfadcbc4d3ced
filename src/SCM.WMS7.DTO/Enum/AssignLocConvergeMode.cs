namespace SCM.WMS7.DTO.Enum
{
    public enum AssignLocConvergeMode
    {
        PICKING,
        A,
        AssignAtwaveAdd,
    }
}
