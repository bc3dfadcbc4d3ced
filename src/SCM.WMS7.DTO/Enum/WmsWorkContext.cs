namespace SCM.WMS7.DTO.Enum
{
    public static class WmsWorkContext
    {
    }
}
