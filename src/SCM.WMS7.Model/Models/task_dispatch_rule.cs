namespace SCM.WMS7.Model.Models
{
    public class task_dispatch_rule
    {
    }
}
