namespace SCM.WMS7.DTO.Api.DeviceTask
{
    public class TaskGroupEquiment
    {
    }
}
