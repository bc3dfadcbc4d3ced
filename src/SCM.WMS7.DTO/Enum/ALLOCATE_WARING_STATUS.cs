namespace SCM.WMS7.DTO.Enum
{
    public enum ALLOCATE_WARING_STATUS
    {
        DELAY,
        RESERVATION,
    }
}
