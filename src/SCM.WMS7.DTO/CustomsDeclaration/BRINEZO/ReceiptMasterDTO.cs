namespace SCM.WMS7.DTO.CustomsDeclaration.BRINEZO
{
    public static class ReceiptMasterDTO
    {
    }
}
