/*
 * A one-member enum; COT002 is 0 and the type's default value.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum DeviceOutTaskType
    {
        COT002,
    }
}
