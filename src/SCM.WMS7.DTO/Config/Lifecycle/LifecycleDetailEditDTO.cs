namespace SCM.WMS7.DTO.Config.Lifecycle
{
    public class LifecycleDetailEditDTO
    {
    }
}
