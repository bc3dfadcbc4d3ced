/*
 * Picks a consumables generator by ConsumableModule.
 */
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Consumables.ConsumablesGenerate
{
    public interface IConsumablesGenerateFactory
    {
        IConsumablesGenerate Create(ConsumableModule module);
    }
}
