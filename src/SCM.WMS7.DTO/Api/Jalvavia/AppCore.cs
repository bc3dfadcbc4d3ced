namespace SCM.WMS7.DTO.Api.Jalvavia
{
    public static class AppCore
    {
    }
}
