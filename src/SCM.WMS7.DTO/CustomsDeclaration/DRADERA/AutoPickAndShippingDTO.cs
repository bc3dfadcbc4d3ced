namespace SCM.WMS7.DTO.CustomsDeclaration.DRADERA
{
    public class AutoPickAndShippingDTO
    {
    }
}
