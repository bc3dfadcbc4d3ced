namespace SCM.WMS7.DTO.CustomsDeclaration.Beldebex
{
    public class ErpSkuQueryDTO
    {
    }
}
