namespace SCM.WMS7.DTO.Customization.SonySIH
{
    public class SonySIHSerialShippingDTO
    {
    }
}
