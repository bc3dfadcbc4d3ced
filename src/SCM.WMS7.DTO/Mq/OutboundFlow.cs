namespace SCM.WMS7.DTO.Mq
{
    public static class OutboundFlow
    {
    }
}
