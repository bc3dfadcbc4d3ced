namespace SCM.WMS7.DTO.Enum
{
    public enum ExecStep
    {
        Stockup,
        Allocate,
        Pick,
        Shipping,
        Review,
        Preallocate,
    }
}
