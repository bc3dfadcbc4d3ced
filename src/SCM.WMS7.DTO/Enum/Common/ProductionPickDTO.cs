namespace SCM.WMS7.DTO.Enum.Common
{
    public class ProductionPickDTO
    {
    }
}
