namespace SCM.WMS7.DTO.Enum
{
    public enum SerialInterceptStatus
    {
        Enable,
        Disable,
    }
}
