/*
 * Six dimensions numbered 0 to 5; Passage is 3 and PASSAGE is 4, distinct values.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum RandomCountDimension
    {
        Warehouse,
        Area,
        Zone,
        Passage,
        PASSAGE,
        Sku,
    }
}
