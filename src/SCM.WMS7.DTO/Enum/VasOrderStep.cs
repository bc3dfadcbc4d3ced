namespace SCM.WMS7.DTO.Enum
{
    public enum VasOrderStep
    {
        Allocated,
        Picked,
        Stockup,
        Closed,
    }
}
