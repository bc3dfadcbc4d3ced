/*
 * Five mutex types numbered 0 to 4; Putaway is 0 and the non-Latin member is 4.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum SkuMutexType
    {
        Putaway,
        Receiving,
        Review,
        Carton,
        有集货线路货主SKU互斥,
    }
}
