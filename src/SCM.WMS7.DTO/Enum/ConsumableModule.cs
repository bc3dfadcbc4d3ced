/*
 * Consumable_Shipping is the only member, with value 0, and it is the default of this type.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum ConsumableModule
    {
        Consumable_Shipping,
    }
}
