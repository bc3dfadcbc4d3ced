namespace SCM.WMS7.Model.Models
{
    public class allocate_rule_sku_filter
    {
    }
}
