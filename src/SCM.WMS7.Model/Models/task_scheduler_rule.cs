namespace SCM.WMS7.Model.Models
{
    public class task_scheduler_rule
    {
    }
}
