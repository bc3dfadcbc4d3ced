namespace SCM.WMS7.DTO.Upload
{
    public static class AutoMapperUtils
    {
    }
}
