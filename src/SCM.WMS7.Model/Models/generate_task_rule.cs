namespace SCM.WMS7.Model.Models
{
    public class generate_task_rule
    {
    }
}
