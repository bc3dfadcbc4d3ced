/*
 * AllLoaded is 0, so an unset value reads as AllLoaded; PartLoaded is 1.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum EShippingLoadStatus
    {
        AllLoaded,
        PartLoaded,
    }
}
