namespace SCM.WMS7.DTO.Other.ShippingSign
{
    public class ShippingSignDetailDTO
    {
    }
}
