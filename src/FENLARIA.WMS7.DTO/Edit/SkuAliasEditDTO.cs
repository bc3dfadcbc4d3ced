namespace FENLARIA.WMS7.DTO.Edit
{
    public class SkuAliasEditDTO
    {
    }
}
