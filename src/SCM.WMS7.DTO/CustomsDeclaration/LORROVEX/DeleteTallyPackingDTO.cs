namespace SCM.WMS7.DTO.CustomsDeclaration.LORROVEX
{
    public class DeleteTallyPackingDTO
    {
    }
}
