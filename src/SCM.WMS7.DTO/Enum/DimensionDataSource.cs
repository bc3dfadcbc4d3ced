/*
 * Two sources: Sku is 0, so it is the default, and Detail is 1.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum DimensionDataSource
    {
        Sku,
        Detail,
    }
}
