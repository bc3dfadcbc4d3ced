namespace SCM.WMS7.Model.Models
{
    public class sampling_container_task_diff
    {
    }
}
