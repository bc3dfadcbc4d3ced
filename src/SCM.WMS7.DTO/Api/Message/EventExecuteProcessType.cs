/*
 * Single-member enum; Email has value 0 and is therefore the default.
 */
namespace SCM.WMS7.DTO.Api.Message
{
    public enum EventExecuteProcessType
    {
        Email,
    }
}
