namespace SCM.WMS7.DTO.Customization.Telvimex
{
    public class OneClickShippingDTO
    {
    }
}
