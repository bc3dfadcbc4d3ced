namespace SCM.WMS7.Model.Models
{
    public class device_task_rule_detail
    {
    }
}
