namespace SCM.WMS7.DTO.Customization.LF
{
    public static class ObjectAndData
    {
    }
}
