namespace SCM.WMS7.DTO.Api.DeviceTask
{
    public static class ResultCode
    {
    }
}
