namespace SCM.WMS7.Model.Models
{
    public class task_dispatch_rule_detail_sort
    {
    }
}
