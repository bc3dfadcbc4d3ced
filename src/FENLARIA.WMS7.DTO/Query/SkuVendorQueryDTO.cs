namespace FENLARIA.WMS7.DTO.Query
{
    public class SkuVendorQueryDTO
    {
    }
}
