/*
 * The single member has value 0, which is also the default of this type.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum AllocateLocRestriction
    {
        NUM_DIFFERENT_SKU_RESTRICTION,
    }
}
