namespace SCM.WMS7.Model.Models
{
    public class sku_container_rule_sku_filter
    {
    }
}
