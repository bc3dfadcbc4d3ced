namespace SCM.WMS7.DTO.Api.Jalvavia
{
    public class WhShippingInfo
    {
    }
}
