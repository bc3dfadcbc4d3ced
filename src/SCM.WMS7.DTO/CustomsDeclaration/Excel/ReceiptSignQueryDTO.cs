namespace SCM.WMS7.DTO.CustomsDeclaration.Excel
{
    public class ReceiptSignQueryDTO
    {
    }
}
