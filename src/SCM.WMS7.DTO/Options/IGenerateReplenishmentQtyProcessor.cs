/*
 * Contract that turns a replenishment id into a decimal quantity.
 */
namespace SCM.WMS7.DTO.Options
{
    public interface IGenerateReplenishmentQtyProcessor
    {
        decimal GetProcessData(string replenishmentId);
    }
}
