namespace SCM.WMS7.DTO.Use
{
    public static class IocContainer
    {
    }
}
