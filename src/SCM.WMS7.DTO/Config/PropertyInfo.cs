namespace SCM.WMS7.DTO.Config
{
    public static class PropertyInfo<T>
    {
    }
}
