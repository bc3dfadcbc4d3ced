namespace SCM.WMS7.DTO.Options
{
    public interface IGenerateReplenishmentQtyProcessor
    {
    }
}
