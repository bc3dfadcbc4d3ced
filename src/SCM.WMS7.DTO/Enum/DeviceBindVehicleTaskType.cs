/*
 * A one-member enum; CBJ301 is an identifier as written, with value 0.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum DeviceBindVehicleTaskType
    {
        CBJ301,
    }
}
