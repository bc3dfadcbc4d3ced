/*
 * Normal is 0, InternalMovement 1 and 整箱 2; Normal is the default.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum SamplingTaskType
    {
        Normal,
        InternalMovement,
        整箱,
    }
}
