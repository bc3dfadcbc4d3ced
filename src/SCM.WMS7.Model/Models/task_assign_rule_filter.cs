namespace SCM.WMS7.Model.Models
{
    public class task_assign_rule_filter
    {
    }
}
