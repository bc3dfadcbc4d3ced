namespace SCM.WMS7.Model.Models
{
    public class allocate_rule_order_filter
    {
    }
}
