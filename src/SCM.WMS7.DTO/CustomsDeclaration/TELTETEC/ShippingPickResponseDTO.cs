namespace SCM.WMS7.DTO.CustomsDeclaration.TELTETEC
{
    public class ShippingPickResponseDTO
    {
    }
}
