/*
 * Defines one result code, success, whose underlying value is 0 as the first enum member.
 */
namespace SCM.WMS7.DTO.Api.DeviceTask
{
    public enum ResultCode
    {
        success,
    }
}
