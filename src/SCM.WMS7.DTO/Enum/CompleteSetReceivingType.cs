/*
 * FromPallet is 0 and the default, while None is 2, so an unset field never reads as None.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum CompleteSetReceivingType
    {
        FromPallet,
        MixPallet,
        None,
        CompleteSet,
    }
}
