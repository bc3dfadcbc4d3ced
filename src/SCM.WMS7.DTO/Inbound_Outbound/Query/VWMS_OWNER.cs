namespace SCM.WMS7.DTO.Inbound_Outbound.Query
{
    public static class VWMS_OWNER
    {
    }
}
