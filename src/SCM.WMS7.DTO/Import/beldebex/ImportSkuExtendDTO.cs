namespace SCM.WMS7.DTO.Import.beldebex
{
    public class ImportSkuExtendDTO
    {
    }
}
