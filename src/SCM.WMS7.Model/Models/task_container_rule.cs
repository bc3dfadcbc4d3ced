namespace SCM.WMS7.Model.Models
{
    public class task_container_rule
    {
    }
}
