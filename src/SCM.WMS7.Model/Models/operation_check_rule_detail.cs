namespace SCM.WMS7.Model.Models
{
    public class operation_check_rule_detail
    {
    }
}
