namespace SCM.WMS7.DTO.Request.CustomsDeclaration.Inb
{
    public class ReceiptDetailHistory2Dto
    {
    }
}
