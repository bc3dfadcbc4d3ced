namespace SCM.WMS7.DTO.Setting
{
    public class TaskContainerCapacityFactory
    {
    }
}
