namespace SCM.WMS7.DTO.CustomsDeclaration.DALVAVEX
{
    public class CreateReceiptDTO
    {
    }
}
