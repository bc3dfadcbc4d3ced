namespace SCM.WMS7.DTO.MiddlewareData
{
    public static class StatusYN
    {
    }
}
