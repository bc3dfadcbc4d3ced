namespace SCM.WMS7.DTO.Query.PO
{
    public class SKU_PACK
    {
    }
}
