namespace SCM.WMS7.Model.Models
{
    public class operation_rule_order_filter
    {
    }
}
