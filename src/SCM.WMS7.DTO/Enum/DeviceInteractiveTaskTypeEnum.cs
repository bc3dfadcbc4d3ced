/*
 * A one-member enum; Outaway is 0 and the type's default.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum DeviceInteractiveTaskTypeEnum
    {
        Outaway,
    }
}
