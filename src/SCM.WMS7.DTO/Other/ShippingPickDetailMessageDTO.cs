namespace SCM.WMS7.DTO.Other
{
    public class ShippingPickDetailMessageDTO
    {
    }
}
